/*
 * Shows a searchable, editable grid of boundary conditions backed by one static list that every
 * view and FindBoundary share, filled with defaults on first use. Each add, edit, remove, load or
 * reset changes that list, and RefreshList then rebuilds the grid's wrapper items from it.
 * Selection and double-click are raised as events; without a double-click subscriber the edit
 * dialog opens instead. Dragging a row carries its name as text. BoundarySelectionDialog wraps the
 * view in a modal window and returns the chosen condition or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Eto.Drawing;
using KoalaSolver;
using KoalaSolver.Serialization;

namespace Koala
{
    public class BoundaryLibraryView : Panel
    {
        /// <summary>
        /// Static, so every view and FindBoundary read and change the same list; other views keep
        /// their old rows until they rebuild their items.
        /// </summary>
        private static List<BoundaryCondition> _activeLibrary = new List<BoundaryCondition>();
        /// <summary>
        /// Guards the one-time load of defaults and is set by whichever of InitializeLibrary or
        /// FindBoundary runs first, so a view built later does not wipe changes made earlier.
        /// </summary>
        private static bool _isInitialized = false;

        private GridView<BoundaryItem> _grid;
        private FilterCollection<BoundaryItem> _items;
        private SearchBox _searchBox;

        public event EventHandler<BoundaryCondition> SelectionChanged;
        public event EventHandler<BoundaryCondition> ItemDoubleClicked;

        /// <summary>
        /// Null when no row is selected; OnEdit and OnRemove return early on that.
        /// </summary>
        public BoundaryCondition SelectedBoundary => _grid.SelectedItem?.Boundary;

        public BoundaryLibraryView()
        {
            // The library must be filled before InitializeComponents builds the first item
            // collection from it.
            InitializeLibrary();
            InitializeComponents();
        }

        private void InitializeLibrary()
        {
            if (!_isInitialized)
            {
                ResetToDefaults();
                _isInitialized = true;
            }
        }

        /// <summary>
        /// Clears and refills the shared list in place, so every holder of the list sees the
        /// defaults, but the grid shows them only after RefreshList.
        /// </summary>
        private void ResetToDefaults()
        {
            _activeLibrary.Clear();
            _activeLibrary.AddRange(BoundaryLibrary.GetDefaults());
        }

        private void InitializeComponents()
        {
            _searchBox = new SearchBox { PlaceholderText = "Search boundaries..." };
            // The handler reads the _items field when it fires, so it still refilters the
            // collection that RefreshList put in place.
            _searchBox.TextChanged += (s, e) => _items.Filter = _items.Filter; // Trigger refilter

            _items = new FilterCollection<BoundaryItem>(GetItems());
            // Case-insensitive substring match on name or description, and an empty search shows
            // everything. For example, typing "wall" keeps an item named "Exterior Wall" and one
            // whose description contains "WALL".
            _items.Filter = b => 
            {
                if (string.IsNullOrEmpty(_searchBox.Text)) return true;
                return b.Name.IndexOf(_searchBox.Text, StringComparison.OrdinalIgnoreCase) >= 0 ||
                       (b.Description != null && b.Description.IndexOf(_searchBox.Text, StringComparison.OrdinalIgnoreCase) >= 0);
            };

            _grid = new GridView<BoundaryItem> { DataStore = _items };
            _grid.AllowMultipleSelection = false;
            _grid.ShowHeader = true;
            
            // Selection Logic
            _grid.SelectionChanged += (s, e) =>
            {
                 SelectionChanged?.Invoke(this, SelectedBoundary);
            };

            _grid.CellDoubleClick += (s, e) =>
            {
                // A subscriber takes over double-click entirely; only without one does a
                // double-click open the edit dialog.
                if (ItemDoubleClicked != null)
                    ItemDoubleClicked(this, SelectedBoundary);
                else
                    OnEdit();
            };

            // Local flag captured by the three mouse handlers: set on press, cleared on release,
            // so movement with the primary button held starts a drag.
            bool isDragging = false;
            _grid.MouseDown += (s, e) => isDragging = true;
            _grid.MouseUp += (s, e) => isDragging = false;
            _grid.MouseMove += (s, e) =>
            {
                if (isDragging && e.Buttons == MouseButtons.Primary)
                {
                    var item = _grid.SelectedItem;
                    if (item != null)
                    {
                        // Cleared before DoDragDrop so one press starts at most one drag, even if
                        // more move events arrive.
                        isDragging = false;
                        var data = new DataObject();
                        // Only the name travels; a drop target can resolve it with FindBoundary,
                        // which returns the first entry whose name matches exactly.
                        data.Text = item.Name;
                        _grid.DoDragDrop(data, DragEffects.Copy);
                    }
                }
            };

            // Color Column
            var colorCol = new GridColumn { HeaderText = "", Width = 30, DataCell = new DrawableCell() };
            ((DrawableCell)colorCol.DataCell).Paint += (s, e) =>
            {
                var item = (e.Item as BoundaryItem);
                if (item != null)
                {
                    var boundary = item.Boundary;
                    // Color.Parse throws on a color string it cannot read; the empty catch leaves
                    // that cell blank instead of breaking the paint.
                    try
                    {
                        var color = Color.Parse(boundary.Color);
                        var rect = e.ClipRectangle;
                        // Draw small rectangle centered
                        rect = new RectangleF(rect.X + 2, rect.Y + 2, rect.Width - 4, rect.Height - 4);
                        e.Graphics.FillRectangle(color, rect);
                        e.Graphics.DrawRectangle(Colors.Black, rect);
                    }
                    catch { }
                }
            };
            _grid.Columns.Add(colorCol);

            // Columns
            _grid.Columns.Add(new GridColumn { 
                HeaderText = "Name", 
                DataCell = new TextBoxCell { Binding = Binding.Property<BoundaryItem, string>(m => m.Name) },
                Sortable = true,
                Width = 200,
                ID = "Name"
            });
            _grid.Columns.Add(new GridColumn { 
                HeaderText = $"R ({UnitConverter.RValueUnit})", 
                DataCell = new TextBoxCell { Binding = Binding.Property<BoundaryItem, string>(m => m.Resistance) },
                Sortable = true,
                Width = 80
            });
            _grid.Columns.Add(new GridColumn { 
                HeaderText = $"Temp ({UnitConverter.TemperatureUnit})", 
                DataCell = new TextBoxCell { Binding = Binding.Property<BoundaryItem, string>(m => m.Temperature) },
                Sortable = true,
                Width = 80
            });
            _grid.Columns.Add(new GridColumn { 
                HeaderText = "RH (%)", 
                DataCell = new TextBoxCell { Binding = Binding.Property<BoundaryItem, string>(m => m.RH) },
                Sortable = true,
                Width = 60
            });
            _grid.Columns.Add(new GridColumn { 
                HeaderText = "Description", 
                DataCell = new TextBoxCell { Binding = Binding.Property<BoundaryItem, string>(m => m.Description) },
                Width = 300
            });

            // Only the Name column gets a comparison here. string.Compare is culture-aware and
            // orders ascending, and the sort lasts until RefreshList replaces the collection.
            _grid.ColumnHeaderClick += (s, e) =>
            {
                if (e.Column.ID == "Name")
                {
                    _items.Sort = (a, b) => string.Compare(a.Name, b.Name);
                }
            };

            // Buttons
            var btnAdd = new Button { Text = "+", ToolTip = "Add New Boundary" };
            btnAdd.Click += (s, e) => OnAdd();

            var btnRem = new Button { Text = "-", ToolTip = "Remove Selected" };
            btnRem.Click += (s, e) => OnRemove();

            var btnEdit = new Button { Text = "Edit", ToolTip = "Edit Selected" };
            btnEdit.Click += (s, e) => OnEdit();

            var btnLoad = new Button { Text = "Load Lib" };
            btnLoad.Click += (s, e) => OnLoad();

            var btnSave = new Button { Text = "Save Lib" };
            btnSave.Click += (s, e) => OnSave();
            
            var btnReset = new Button { Text = "Defaults" };
            btnReset.Click += (s, e) => 
            {
                // Confirmation is asked because the reset discards the whole shared list,
                // including anything loaded or edited.
                if (MessageBox.Show("Reset library to defaults? Unsaved changes will be lost.", MessageBoxButtons.YesNo, MessageBoxType.Information, MessageBoxDefaultButton.Default) == DialogResult.Yes)
                {
                    ResetToDefaults();
                    RefreshList();
                }
            };

            // Layout
            var toolbar = new TableLayout
            {
                Rows = {
                    new TableRow(
                        new TableCell(_searchBox, true),
                        btnAdd, btnRem, btnEdit,
                        new Panel() { Width = 10 },
                        btnLoad, btnSave, btnReset
                    )
                },
                Spacing = new Size(5, 5)
            };

             Content = new DynamicLayout
             {
                 Padding = 10,
                 Spacing = new Size(5, 5)
             };
             ((DynamicLayout)Content).Add(new Label { Text = "Boundary Condition Library", Font = SystemFonts.Bold() });
             ((DynamicLayout)Content).Add(toolbar);
             ((DynamicLayout)Content).Add(_grid, yscale: true);
        }

        /// <summary>
        /// Wraps each condition in a new BoundaryItem, so rows are rebuilt rather than reused on
        /// every refresh.
        /// </summary>
        private List<BoundaryItem> GetItems()
        {
            return _activeLibrary.Select(b => new BoundaryItem(b)).ToList();
        }

        private void RefreshList()
        {
            // A fresh collection drops any sort set from a header click.
            _items = new FilterCollection<BoundaryItem>(GetItems());
             // Same filter as in InitializeComponents, reattached because the new collection
             // starts without one, so the current search text still narrows the rows.
             _items.Filter = b => 
            {
                if (string.IsNullOrEmpty(_searchBox.Text)) return true;
                return b.Name.IndexOf(_searchBox.Text, StringComparison.OrdinalIgnoreCase) >= 0 ||
                       (b.Description != null && b.Description.IndexOf(_searchBox.Text, StringComparison.OrdinalIgnoreCase) >= 0);
            };
            // Assigning the new collection is what makes the grid show the changed library.
            _grid.DataStore = _items;
        }

        public static BoundaryCondition FindBoundary(string name)
        {
            // Repeats the default load so a lookup works even before any view has been built.
            if (!_isInitialized)
            {
                _activeLibrary.Clear();
                _activeLibrary.AddRange(BoundaryLibrary.GetDefaults());
                _isInitialized = true;
            }
            return _activeLibrary.FirstOrDefault(b => b.Name == name);
        }

        private void OnAdd()
        {
             // Null opens the dialog for a new condition, and the result is appended at the end of
             // the library.
             var dlg = new EditBoundaryDialog(null);
             if (dlg.ShowModal(this) == DialogResult.Ok)
             {
                 _activeLibrary.Add(dlg.ResultBoundary);
                 RefreshList();
             }
        }

        private void OnEdit()
        {
            var sel = SelectedBoundary;
            if (sel == null) return;

            var dlg = new EditBoundaryDialog(sel);
             if (dlg.ShowModal(this) == DialogResult.Ok)
             {
                 // The dialog's result replaces the original at its index, keeping its place in
                 // the order; if the original is no longer found, nothing is replaced but the grid
                 // is still rebuilt.
                 int idx = _activeLibrary.IndexOf(sel);
                 if (idx >= 0) _activeLibrary[idx] = dlg.ResultBoundary;
                 RefreshList();
             }
        }

        private void OnRemove()
        {
             var sel = SelectedBoundary;
             if (sel == null) return;
             
             if (MessageBox.Show($"Delete '{sel.Name}'?", MessageBoxButtons.YesNo, MessageBoxType.Information, MessageBoxDefaultButton.Default) == DialogResult.Yes)
             {
                 // List.Remove drops only the first matching entry.
                 _activeLibrary.Remove(sel);
                 RefreshList();
             }
        }
        
        private void OnSave()
        {
             var dlg = new SaveFileDialog { FileName = "KoalaBoundaries.json" };
             dlg.Filters.Add(new FileFilter("JSON Files", ".json"));
             if (dlg.ShowDialog(this) == DialogResult.Ok)
             {
                 try 
                 {
                     // Writes the whole shared list under this format name and version 1; a failed
                     // write is reported in a message box and leaves the list unchanged.
                     KoalaJson.SaveToFile(dlg.FileName, "KoalaBoundaryLibrary", 1, _activeLibrary);
                 }
                 catch (Exception ex)
                 {
                     MessageBox.Show($"Error saving file: {ex.Message}");
                 }
             }
        }

        private void OnLoad()
        {
             var dlg = new OpenFileDialog();
             dlg.Filters.Add(new FileFilter("JSON Files", ".json"));
             if (dlg.ShowDialog(this) == DialogResult.Ok)
             {
                 try 
                 {
                     // Reads before clearing, so a failed read or a null result leaves the current
                     // library as it was.
                     var loaded = KoalaJson.LoadFromFile<List<BoundaryCondition>>(dlg.FileName);
                     if (loaded != null)
                     {
                         _activeLibrary.Clear();
                         // Loaded conditions replace every existing entry rather than merging with
                         // them.
                         _activeLibrary.AddRange(loaded);
                         RefreshList();
                     }
                 }
                 catch (Exception ex)
                 {
                     MessageBox.Show($"Error loading file: {ex.Message}");
                 }
             }
        }
    }
    
    /// <summary>
    /// Modal picker around a BoundaryLibraryView that returns the selected condition, or null on
    /// Cancel. Edits made inside it change the shared library as well.
    /// </summary>
    public class BoundarySelectionDialog : Dialog<BoundaryCondition>
    {
        private BoundaryLibraryView _view;
        
        public BoundarySelectionDialog()
        {
            Title = "Select Boundary Condition";
            ClientSize = new Size(800, 500);
            Resizable = true;
            
            // No ItemDoubleClicked handler is attached, so double-clicking a row here opens the
            // edit dialog rather than choosing the row.
            _view = new BoundaryLibraryView();
            _view.SelectionChanged += (s, e) => 
            {
            };

             var btnSelect = new Button { Text = "Select" };
             btnSelect.Click += (s, e) => 
             {
                 // Select does nothing until a row is chosen, so the dialog never closes through
                 // Select with a null result.
                 if (_view.SelectedBoundary != null)
                 {
                     Result = _view.SelectedBoundary;
                     Close();
                 }
             };
             
             var btnCancel = new Button { Text = "Cancel" };
             btnCancel.Click += (s, e) => 
             {
                 Result = null;
                 Close();
             };

             var btnPanel = new StackLayout 
             { 
                 Orientation = Orientation.Horizontal, 
                 Spacing = 5, 
                 HorizontalContentAlignment = HorizontalAlignment.Right,
                 Items = { btnSelect, btnCancel }
             };

             Content = new DynamicLayout 
             { 
                 Padding = 10,
                 Spacing = new Size(5, 5)
             };
            ((DynamicLayout)Content).Add(_view, yscale: true);
            ((DynamicLayout)Content).Add(btnPanel);
        }
    }
}
