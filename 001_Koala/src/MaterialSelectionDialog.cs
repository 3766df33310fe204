/*
 * Modal dialog that wraps a MaterialLibraryView and returns the chosen Material, or null on
 * Cancel. The Select button is enabled only while a row is selected. The dialog does not subscribe
 * to ItemDoubleClicked, so a double-click in the library still opens the material editor instead
 * of selecting.
 */
using Eto.Drawing;
using Eto.Forms;
using KoalaSolver;

namespace Koala
{
    public class MaterialSelectionDialog : Dialog<Material?>
    {
        private MaterialLibraryView _libraryView;
        private Button _btnSelect;

        public MaterialSelectionDialog()
        {
            Title = "Select Material";
            MinimumSize = new Size(600, 400);
            ClientSize = new Size(800, 500);
            Resizable = true;

            InitLayout();
        }

        private void InitLayout()
        {
            _libraryView = new MaterialLibraryView();
            // The event argument is ignored. Instead the button state reads SelectedMaterial from
            // the view again.
            _libraryView.SelectionChanged += (s, m) => UpdateButtonState();

            _btnSelect = new Button { Text = "Select", Enabled = false };
            _btnSelect.Click += (s, e) =>
            {
                // Checked again because the button can be clicked while the state is out of date.
                // Without a selection the dialog stays open.
                if (_libraryView.SelectedMaterial.HasValue)
                {
                    Result = _libraryView.SelectedMaterial;
                    Close();
                }
            };

            var btnCancel = new Button { Text = "Cancel" };
            btnCancel.Click += (s, e) =>
            {
                Result = null;
                Close();
            };

            var footerPanel = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                HorizontalContentAlignment = HorizontalAlignment.Right,
                Padding = 10,
                Items = { _btnSelect, btnCancel }
            };

            var layout = new DynamicLayout { Padding = 0 };
            layout.Add(_libraryView, yscale: true);
            layout.Add(footerPanel, yscale: false);

            Content = layout;
        }

        private void UpdateButtonState()
        {
            _btnSelect.Enabled = _libraryView.SelectedMaterial.HasValue;
        }
    }
}
