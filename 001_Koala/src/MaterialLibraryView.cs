/*
 * Shows a searchable, sortable grid of materials and lets the user add, edit, remove, import,
 * export and reset them, and start a drag of a material's name. Every instance shares one static
 * material list, so a change made in one view is seen by later views and by FindMaterial. Each
 * edit changes that shared list first and then calls RefreshMaterials, which rebuilds the grid's
 * filtered collection from it. Grid selection and double-clicks are raised through this view's own
 * events, so a host dialog can react to them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using KoalaSolver;
using KoalaSolver.Serialization;

namespace Koala
{
    public class MaterialLibraryView : Panel
    {
        private GridView<MaterialItem> _materialGrid;
        private FilterCollection<MaterialItem> _materials;
        private SearchBox _searchBox;

        /// <summary>
        /// Static, so it is shared by every instance. Import and ResetToDefaults replace this
        /// reference instead of filling the old list.
        /// </summary>
        private static List<Material> _activeLibrary = new List<Material>();
        /// <summary>
        /// Set by whichever runs first, the constructor or FindMaterial, so the defaults are loaded
        /// only once per process and a later view keeps the edited list.
        /// </summary>
        private static bool _isLibraryInitialized = false;

        public event EventHandler<Material?> SelectionChanged;
        public event EventHandler<Material?> ItemDoubleClicked;

        /// <summary>
        /// Null when no row is selected. Otherwise it is the Material held by the selected row's
        /// wrapper.
        /// </summary>
        public Material? SelectedMaterial => _materialGrid.SelectedItem?.Material;

        public MaterialLibraryView()
        {
            InitializeLibrary();
            InitializeComponents();
        }

        private void InitializeLibrary()
        {
            if (!_isLibraryInitialized)
            {
                ResetToDefaults();
                _isLibraryInitialized = true;
            }
        }

        private void InitializeComponents()
        {
            _searchBox = new SearchBox { PlaceholderText = "Search materials..." };
            // Assigning the current predicate to Filter again makes the collection run it with the
            // new search text. The handler reads the _materials field, so it still works after
            // RefreshMaterials replaces the collection.
            _searchBox.TextChanged += (s, e) => _materials.Filter = _materials.Filter;

            _materials = new FilterCollection<MaterialItem>(GetMaterials());
            // Matches a case-insensitive substring of the name, so "st" matches "Steel". An empty
            // search box shows every row.
            _materials.Filter = m => string.IsNullOrEmpty(_searchBox.Text)
                || m.Name.IndexOf(_searchBox.Text, StringComparison.OrdinalIgnoreCase) >= 0;

            _materialGrid = new GridView<MaterialItem> { DataStore = _materials };
            _materialGrid.SelectionChanged += (s, e) => SelectionChanged?.Invoke(this, SelectedMaterial);

            _materialGrid.Columns.Add(new GridColumn
            {
                HeaderText = "Preview",
                Width = 50,
                DataCell = new ImageTextCell
                {
                    ImageBinding = Binding.Delegate<MaterialItem, Image>(m => m.Preview)
                }
            });

            var colName = new GridColumn
            {
                HeaderText = "Name",
                DataCell = new TextBoxCell { Binding = Binding.Property<MaterialItem, string>(m => m.Name) },
                Sortable = true,
                Width = 150,
                ID = "Name"
            };

            // The unit text in the header is read once, when the view is built, so a later change
            // of units does not update it.
            var colConductivity = new GridColumn
            {
                HeaderText = "Cond. (" + UnitConverter.ConductivityUnit + ")",
                DataCell = new TextBoxCell { Binding = Binding.Property<MaterialItem, string>(m => m.Conductivity) },
                Sortable = true,
                ID = "Conductivity"
            };

            var colMu = new GridColumn
            {
                HeaderText = "μ (-)",
                DataCell = new TextBoxCell { Binding = Binding.Property<MaterialItem, string>(m => m.Mu) },
                Sortable = true,
                ID = "Mu",
                Width = 50
            };

            var colDensity = new GridColumn
            {
                HeaderText = "Dens. (" + UnitConverter.DensityUnit + ")",
                DataCell = new TextBoxCell { Binding = Binding.Property<MaterialItem, string>(m => m.Density) },
                Sortable = true,
                ID = "Density"
            };

            var colSpecificHeat = new GridColumn
            {
                HeaderText = "Heat Cap. (" + UnitConverter.SpecificHeatUnit + ")",
                DataCell = new TextBoxCell { Binding = Binding.Property<MaterialItem, string>(m => m.SpecificHeat) },
                Sortable = true,
                ID = "SpecificHeat"
            };

            _materialGrid.Columns.Add(colName);
            _materialGrid.Columns.Add(colConductivity);
            _materialGrid.Columns.Add(colMu);
            _materialGrid.Columns.Add(colDensity);
            _materialGrid.Columns.Add(colSpecificHeat);
            _materialGrid.AllowMultipleSelection = false;

            // Sorts by the Sort-prefixed members, not by the display strings, so numeric columns
            // sort by value. The sort is lost when RefreshMaterials creates a new collection,
            // which returns to name order.
            _materialGrid.ColumnHeaderClick += (s, e) =>
            {
                switch (e.Column.ID)
                {
                    case "Name":
                        // string.Compare here is culture-sensitive, while GetMaterials orders by
                        // the default comparer.
                        _materials.Sort = (a, b) => string.Compare(a.Name, b.Name);
                        break;
                    case "Conductivity":
                        _materials.Sort = (a, b) => a.SortConductivity.CompareTo(b.SortConductivity);
                        break;
                    case "Mu":
                        _materials.Sort = (a, b) => a.SortMu.CompareTo(b.SortMu);
                        break;
                    case "Density":
                        _materials.Sort = (a, b) => a.SortDensity.CompareTo(b.SortDensity);
                        break;
                    case "SpecificHeat":
                        _materials.Sort = (a, b) => a.SortSpecificHeat.CompareTo(b.SortSpecificHeat);
                        break;
                }
            };

            // A host that subscribes to ItemDoubleClicked replaces the edit behaviour. With no
            // subscriber, a double-click opens the edit dialog.
            _materialGrid.CellDoubleClick += (s, e) =>
            {
                if (ItemDoubleClicked != null)
                {
                    ItemDoubleClicked.Invoke(this, SelectedMaterial);
                    return;
                }
                BtnEditMat_Click(s, e);
            };

            // Set on mouse down and cleared on the first move with the primary button held. This
            // starts at most one drag per press and stops a drag from starting while the mouse
            // moves with no button down.
            bool isDragging = false;
            _materialGrid.MouseDown += (s, e) => isDragging = true;
            _materialGrid.MouseUp += (s, e) => isDragging = false;
            _materialGrid.MouseMove += (s, e) =>
            {
                if (isDragging && e.Buttons == MouseButtons.Primary && _materialGrid.SelectedItem != null)
                {
                    isDragging = false;
                    var item = _materialGrid.SelectedItem;
                    if (item != null)
                    {
                        // The drag carries only the material's Name, which is the same key
                        // FindMaterial matches on.
                        var data = new DataObject { Text = item.Name };
                        _materialGrid.DoDragDrop(data, DragEffects.Copy);
                    }
                }
            };

            var btnAdd = new Button { Text = "+" };
            btnAdd.ToolTip = "Add New Custom Material";
            btnAdd.Width = 30;
            btnAdd.Click += BtnAddMat_Click;

            var btnRemove = new Button { Text = "-" };
            btnRemove.ToolTip = "Remove Selected Material";
            btnRemove.Width = 30;
            btnRemove.Click += BtnRemoveMat_Click;

            var btnEdit = new Button { Text = "Edit" };
            btnEdit.ToolTip = "Edit Selected Material";
            btnEdit.Click += BtnEditMat_Click;

            var btnExport = new Button { Text = "Save Lib", ToolTip = "Export Custom Materials to JSON" };
            btnExport.Click += BtnExport_Click;

            var btnImport = new Button { Text = "Load Lib", ToolTip = "Import Materials from JSON" };
            btnImport.Click += BtnImport_Click;

            var btnReset = new Button { Text = "Restore Defaults", ToolTip = "Reset Library to Built-in Defaults" };
            // Asks for confirmation, then replaces the shared list with the defaults and rebuilds
            // the grid. Any custom entries in every view are lost.
            btnReset.Click += (s, e) =>
            {
                if (MessageBox.Show("Reset library to defaults?", MessageBoxButtons.YesNo, MessageBoxType.Information, MessageBoxDefaultButton.Default) == DialogResult.Yes)
                {
                    ResetToDefaults();
                    RefreshMaterials();
                }
            };

            var toolbar = new TableLayout();
            toolbar.Rows.Add(new TableRow(new TableCell(_searchBox, true), btnAdd, btnRemove, btnEdit, btnImport, btnExport, btnReset));
            toolbar.Spacing = new Size(5, 0);

            var layout = new DynamicLayout { Padding = 10, Spacing = new Size(5, 5) };
            layout.Add(new Label { Text = "Material Library", Font = SystemFonts.Bold() });
            layout.Add(toolbar);
            layout.Add(_materialGrid, yscale: true);

            Content = layout;
        }

        /// <summary>
        /// OrderBy returns a new list, so after this call _activeLibrary is a different,
        /// name-sorted list object.
        /// </summary>
        private void ResetToDefaults()
        {
            _activeLibrary.Clear();
            _activeLibrary.AddRange(MaterialLibrary.DefaultMaterials);
            _activeLibrary = _activeLibrary.OrderBy(m => m.Name).ToList();
        }

        /// <summary>
        /// Wraps each material in a MaterialItem for display and orders the wrappers by name. The
        /// grid therefore starts in name order whatever the order of the list.
        /// </summary>
        private List<MaterialItem> GetMaterials()
        {
            return _activeLibrary.Select(m => new MaterialItem(m)).OrderBy(m => m.Name).ToList();
        }

        /// <summary>
        /// Replaces the collection instead of changing it, so the grid loses its selection and
        /// column sort. It keeps the current search text.
        /// </summary>
        private void RefreshMaterials()
        {
            _materials = new FilterCollection<MaterialItem>(GetMaterials());
            _materials.Filter = m => string.IsNullOrEmpty(_searchBox.Text)
                || m.Name.IndexOf(_searchBox.Text, StringComparison.OrdinalIgnoreCase) >= 0;
            _materialGrid.DataStore = _materials;
        }

        private void BtnAddMat_Click(object sender, EventArgs e)
        {
            var result = new AddMaterialDialog(null).ShowModal(this);
            if (result.HasValue)
            {
                // The new material is appended. Display order comes from GetMaterials, so it still
                // appears in its place by name.
                _activeLibrary.Add(result.Value);
                RefreshMaterials();
            }
        }

        private void BtnEditMat_Click(object sender, EventArgs e)
        {
            var selected = SelectedMaterial;
            if (!selected.HasValue)
                return;

            var originalMat = selected.Value;
            var result = new AddMaterialDialog(originalMat).ShowModal(this);
            if (result.HasValue)
            {
                // Finds the original entry by Name and Conductivity together. If no entry matches,
                // the edited material is only added, so the original stays in the list beside it.
                int index = _activeLibrary.FindIndex(m => m.Name == originalMat.Name && m.Conductivity == originalMat.Conductivity);
                if (index >= 0)
                    _activeLibrary.RemoveAt(index);
                _activeLibrary.Add(result.Value);
                RefreshMaterials();
            }
        }

        private void BtnRemoveMat_Click(object sender, EventArgs e)
        {
            var selected = SelectedMaterial;
            if (selected.HasValue)
            {
                // Removes the first entry equal to the selected value. If several entries are
                // equal, only one of them is removed.
                _activeLibrary.Remove(selected.Value);
                RefreshMaterials();
            }
        }

        private void BtnExport_Click(object sender, EventArgs e)
        {
            // An empty library is not exported, and no dialog is shown.
            if (_activeLibrary.Count == 0)
                return;

            var dialog = new SaveFileDialog { FileName = "materials.json" };
            dialog.Filters.Add(new FileFilter("JSON Files", ".json"));
            if (dialog.ShowDialog(this) == DialogResult.Ok)
            {
                try
                {
                    KoalaJson.SaveToFile(dialog.FileName, "KoalaMaterialLibrary", 1, _activeLibrary);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error saving file: " + ex.Message, MessageBoxType.Error);
                }
            }
        }

        private void BtnImport_Click(object sender, EventArgs e)
        {
            var dialog = new OpenFileDialog();
            dialog.Filters.Add(new FileFilter("JSON Files", ".json"));
            if (dialog.ShowDialog(this) == DialogResult.Ok)
            {
                try
                {
                    var loaded = KoalaJson.LoadFromFile<List<Material>>(dialog.FileName);
                    // A null or empty file leaves the library unchanged and gives no message. A
                    // non-empty file replaces the whole library; it is not merged.
                    if (loaded != null && loaded.Count > 0)
                    {
                        _activeLibrary = loaded;
                        RefreshMaterials();
                        MessageBox.Show(string.Format("Library replaced with {0} materials.", loaded.Count), MessageBoxType.Information);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error loading file: " + ex.Message, MessageBoxType.Error);
                }
            }
        }

        /// <summary>
        /// Looks up a material by exact, case-sensitive name without building a view. If no view
        /// has been built yet, it loads the defaults first.
        /// </summary>
        public static Material FindMaterial(string name)
        {
            if (!_isLibraryInitialized)
            {
                _activeLibrary.Clear();
                _activeLibrary.AddRange(MaterialLibrary.DefaultMaterials);
                _isLibraryInitialized = true;
            }

            var found = _activeLibrary.FirstOrDefault(m => m.Name == name);
            // FirstOrDefault returns a default Material when nothing matches. An empty Name is
            // therefore treated as not found, and the result is again default(Material).
            if (!string.IsNullOrEmpty(found.Name))
                return found;

            return default(Material);
        }

        /// <summary>
        /// Passes the call to EditLayerDialog, so previews here and in that dialog are drawn by the
        /// same code.
        /// </summary>
        public static Bitmap CreateMaterialPreview(Material? mat, int width, int height)
        {
            return EditLayerDialog.CreateMaterialPreview(mat, width, height);
        }
    }
}
