/*
 * Dialog with a Materials tab and a Boundary Conditions tab that returns the item chosen on the
 * active tab. The result is either a Material value or the boundary object, so the caller has to
 * test its type. Selection changes on either view and tab switches all refresh the Select button.
 * The Select button and a double-click in either view both go through OnSelect.
 */
using Eto.Drawing;
using Eto.Forms;
using KoalaSolver;
using Koala;

namespace Koala
{
    public class UnifiedSelectionDialog : Dialog<object>
    {
        private MaterialLibraryView _materialView;
        private BoundaryLibraryView _boundaryView;
        private Button _btnSelect;
        private TabControl _tabs;

        /// <summary>
        /// Passing true opens the dialog on the boundary tab. The index is set after InitLayout,
        /// because _tabs does not exist before that.
        /// </summary>
        public UnifiedSelectionDialog(bool selectBoundary = false)
        {
            Title = "Select Material or Boundary";
            MinimumSize = new Size(800, 500);
            ClientSize = new Size(900, 600);
            Resizable = true;

            InitLayout();
            
            if (selectBoundary)
            {
                _tabs.SelectedIndex = 1;
            }
        }

        private void InitLayout()
        {
            _materialView = new MaterialLibraryView();
            _materialView.SelectionChanged += (s, m) => UpdateButtonState();
            // Subscribing here means a double-click selects the material and closes the dialog
            // instead of opening the material editor.
            _materialView.ItemDoubleClicked += (s, m) => OnSelect();

            _boundaryView = new BoundaryLibraryView();
            _boundaryView.SelectionChanged += (s, b) => UpdateButtonState();
            _boundaryView.ItemDoubleClicked += (s, b) => OnSelect();

            _tabs = new TabControl();
            _tabs.Pages.Add(new TabPage { Text = "Materials", Content = _materialView });
            _tabs.Pages.Add(new TabPage { Text = "Boundary Conditions", Content = _boundaryView });

            _tabs.SelectedIndexChanged += (s, e) => UpdateButtonState();

            _btnSelect = new Button { Text = "Select", Enabled = false };
            _btnSelect.Click += (s, e) => OnSelect();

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
            layout.Add(_tabs, yscale: true);
            layout.Add(footerPanel, yscale: false);
            
            Content = layout;
        }

        private void UpdateButtonState()
        {
            // Index 0 is the Materials tab. Every other index is treated as the boundary tab.
            if (_tabs.SelectedIndex == 0)
                _btnSelect.Enabled = _materialView.SelectedMaterial != null;
            else
                _btnSelect.Enabled = _boundaryView.SelectedBoundary != null;
        }

        /// <summary>
        /// Reads the selection from the visible tab only, so a selection left on the hidden tab is
        /// never returned. The dialog stays open when the visible tab has nothing selected.
        /// </summary>
        private void OnSelect()
        {
            if (_tabs.SelectedIndex == 0)
            {
                if (_materialView.SelectedMaterial != null)
                {
                    // Stored as the Material value, not as a nullable, so a caller receives a
                    // Material or a boundary object.
                    Result = _materialView.SelectedMaterial.Value;
                    Close();
                }
            }
            else
            {
                if (_boundaryView.SelectedBoundary != null)
                {
                    Result = _boundaryView.SelectedBoundary;
                    Close();
                }
            }
        }
    }
}
