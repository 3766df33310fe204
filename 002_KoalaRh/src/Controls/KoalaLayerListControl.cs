/*
 * Shows one Rhino document's non-deleted layers in a grid, each with a material or boundary
 * assignment kept in the document's stored settings. RefreshLayerList takes snapshots of the
 * layers and the stored settings, then rebuilds the rows on the UI thread. Stored entries come
 * first, in their saved order, and layers with no stored entry follow, sorted by name. Every edit
 * path that changes something (the assignment dialog, clearing, the move buttons, drag and drop)
 * changes the row objects in _data and then calls SaveAssignments, which rewrites the stored layer
 * list from the rows. _currentDocSn picks the document for both reading and writing, and both
 * return early when no document matches it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using KoalaSolver;
using Rhino;

namespace KoalaRh.Controls
{
    public class KoalaLayerListControl : Panel
    {
        /// <summary>
        /// Bound to _data through DataStore, so adding, removing or moving items in the collection
        /// changes the rows shown.
        /// </summary>
        private GridView _grid;
        private ObservableCollection<KoalaLayerViewModel> _data;
        /// <summary>
        /// Mouse position of a primary-button press, kept until release or until a drag begins;
        /// null means no drag is pending.
        /// </summary>
        private PointF? _dragStart;
        private bool _isLoading = false;
        /// <summary>
        /// Bumped by each refresh; each queued rebuild compares it with the value it captured. For
        /// example, if two refreshes queue serials 3 and 4, callback 3 sees 4 and returns, so only
        /// the latest refresh fills the grid.
        /// </summary>
        private int _loadSerial;
        /// <summary>
        /// Starts at zero and is set only by SetAssociatedDocument; refresh, save and the
        /// assignment dialog all resolve the document from it.
        /// </summary>
        private uint _currentDocSn = 0;

        /// <summary>
        /// Returns the grid's own collection, so callers that change it change the rows directly,
        /// without saving.
        /// </summary>
        public ObservableCollection<KoalaLayerViewModel> LayerData => _data;

        public KoalaLayerListControl()
        {
            _data = new ObservableCollection<KoalaLayerViewModel>();
            InitializeComponents();
        }

        /// <summary>
        /// Rebuilds when the serial changes, or when the serial is the same but no rows exist, such
        /// as after a failed refresh or a document with no layers. The same document with rows
        /// already loaded is left alone.
        /// </summary>
        public void SetAssociatedDocument(uint docSn)
        {
            if (this._currentDocSn != docSn)
            {
                this._currentDocSn = docSn;
                RefreshLayerList();
            }
            else if (_data.Count == 0)
            {
                // Force refresh if empty
                RefreshLayerList();
            }
        }

        public event EventHandler AssignmentsChanged;
        /// <summary>
        /// Raised synchronously with the document and the stored voxel size, before the layer
        /// snapshot is taken and before any rows are rebuilt.
        /// </summary>
        public event EventHandler<(RhinoDoc doc, double? voxelSize)> LayerListRefreshed;

        public void RefreshLayerList()
        {
            var doc = RhinoDoc.FromRuntimeSerialNumber(_currentDocSn);
            if (doc == null) return;

            _isLoading = true;
            // Captured for the callback below, so a later refresh makes this one's rebuild stale.
            int serial = ++_loadSerial;
            try
            {
                // An exception from Load, or from ToDictionary when two stored entries share a
                // LayerId, goes to the catch below and no rebuild is queued.
                var storedSettings = KoalaDocumentData.Load(doc);

                // Trigger dynamic validation before populating grid
                LayerListRefreshed?.Invoke(this, (doc, storedSettings.VoxelSize));

                // 1. Get all current valid layers from Rhino
                var docLayers = doc.Layers
                    .Where(l => !l.IsDeleted)
                    .Select(l => new { l.Id, l.Name })
                    .ToList();

                // 2. Get all stored settings from document
                var storedLayers = storedSettings.Layers.ToDictionary(l => l.LayerId, l => l);

                // The rows are rebuilt later on the UI thread, from the layer and settings
                // snapshots taken above. _isLoading stays true until that callback finishes. If
                // the callback finds the flag cleared, or a later refresh has queued its own
                // callback, it does nothing; the catch below clears the flag when building the
                // snapshot throws.
                Application.Instance.AsyncInvoke(() =>
                {
                    // Skips stale or abandoned rebuilds, so _data is never cleared without being
                    // refilled in the same callback.
                    if (!_isLoading || serial != _loadSerial) return;

                    _data.Clear();
                    var processedIds = new HashSet<Guid>();

                    // Temporary list to hold the model items before adding to view
                    var rows = new List<KoalaLayerViewModel>();

                    // Add valid layers (maintaining stored ORDER and properties)
                    foreach (var stored in storedSettings.Layers)
                    {
                        // FirstOrDefault returns null when a stored entry's layer is no longer in
                        // the document. Such entries get no row, so the next SaveAssignments drops
                        // them from storage.
                        if (docLayers.FirstOrDefault(l => l.Id == stored.LayerId) is var match && match != null)
                        {
                            var vm = new KoalaLayerViewModel
                            {
                                LayerId = match.Id,
                                LayerName = match.Name,
                                IsBoundary = stored.IsBoundary,
                                AssignedMaterial = stored.AssignedMaterial,
                                AssignedBoundary = stored.AssignedBoundary
                            };

                            rows.Add(vm);
                            processedIds.Add(match.Id);
                        }
                    }

                    // Add any NEW layers not in storage (append them at the end)
                    var unprocessed = docLayers.Where(l => !processedIds.Contains(l.Id)).OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase).ToList();
                    // Example: stored order [B, A] and document layers A, B, c, D give rows B, A,
                    // then c, D, sorted by name ignoring case.
                    foreach (var newLayer in unprocessed)
                    {
                        rows.Add(new KoalaLayerViewModel
                        {
                            LayerId = newLayer.Id,
                            LayerName = newLayer.Name
                        });
                    }

                    // Update UI
                    foreach (var row in rows)
                    {
                        // Rows are added one at a time, so the grid gets one collection change per
                        // row after the Clear above.
                        _data.Add(row);
                    }

                    // Listeners are told after every row exists; the flag is cleared last, so the
                    // guard above still blocks other rebuilds while handlers run.
                    AssignmentsChanged?.Invoke(this, EventArgs.Empty);
                    _isLoading = false;
                });
            }
            catch (Exception ex)
            {
                // This catch covers only the synchronous part; exceptions thrown inside the queued
                // callback do not reach it.
                RhinoApp.WriteLine($"Koala: Error in RefreshLayerList: {ex.Message}");
                _isLoading = false;
            }
        }

        /// <summary>
        /// Updates the existing layer mapping row data without destroying the GridView/Data Store connection.
        /// Call this when the engineering units preference changes (e.g., Length, Temperature, or Time).
        /// </summary>
        public void RefreshUnitDisplay()
        {
            foreach (var data in _data)
            {
                // Each row recomputes its own text, and Invalidate redraws the cells because the
                // collection itself did not change.
                data.UpdateInfo();
            }
            _grid?.Invalidate();
        }

        private void InitializeComponents()
        {
            this._grid = new GridView
            {
                DataStore = this._data,
                ShowHeader = true,
                RowHeight = 24,
                AllowDrop = true
            };
            // Opens the dialog for the selected row, which a double-click also selects.
            this._grid.CellDoubleClick += (s, e) =>
            {
                if (_grid.SelectedItem is KoalaLayerViewModel vm)
                {
                    OpenAssignmentDialog(vm);
                }
            };

            // These setup calls attach handlers and columns to _grid, so they must run after it is
            // created.
            SetupDragDrop();
            SetupColumns();
            SetupContextMenu();

            // Refresh button
            var btnRefresh = new Button { Text = "↻", Width = 30, ToolTip = "Refresh" };
            btnRefresh.Command = new Command((s, e) => RefreshLayerList());
            
            // Reorder buttons
            var btnUp = new Button { Text = "▲", Width = 30, ToolTip = "Move Up" };
            btnUp.Command = new Command(OnMoveUp);
            
            var btnDown = new Button { Text = "▼", Width = 30, ToolTip = "Move Down" };
            btnDown.Command = new Command(OnMoveDown);
            
            var reorderPanel = new TableLayout
            {
                Rows = { new TableRow(new TableCell(btnRefresh), new TableCell(btnUp), new TableCell(btnDown), null) },
                Spacing = new Size(2, 2)
            };

            var layout = new DynamicLayout { DefaultSpacing = new Size(5, 5) };
            // Only the grid stretches vertically; the button row keeps its natural height.
            layout.Add(this._grid, null, true); // Allow grid to scale
            layout.Add(reorderPanel, null, false);
            Content = layout;
        }

        private void SetupColumns()
        {
            var cols = this._grid.Columns;

            // Layer Name
            var nameCol = new GridColumn
            {
                HeaderText = "Layer Name",
                Width = 150,
                DataCell = new TextBoxCell { Binding = Binding.Property<KoalaLayerViewModel, string>(m => m.LayerName) },
                Editable = false
            };
            cols.Add(nameCol);

            // Material / Boundary Column (Drawable)
            var matCol = new GridColumn
            {
                HeaderText = "Material / Boundary",
                Width = 200,
                Editable = false
            };

            // A drawable cell lets the column show a colour swatch beside the assignment text,
            // which a text cell cannot do.
            var drawCell = new DrawableCell();

            drawCell.Paint += DrawMaterialCell;

            matCol.DataCell = drawCell;
            this._grid.Columns.Add(matCol);

            // Info Column (Properties/Tooltip)
            var infoCol = new GridColumn
            {
                HeaderText = "Details",
                Width = 100,
                DataCell = new TextBoxCell { Binding = Binding.Property<KoalaLayerViewModel, string>(m => m.Details) },
                Editable = false
            };
            cols.Add(infoCol);
        }

        /// <summary>
        /// Draws a 20×20 swatch 2 px from the cell's left edge, centred vertically, then the
        /// assignment text 8 px to its right. For a 24 px high cell the swatch top is rect.Y + 2,
        /// and the text starts at rect.X + 30 and rect.Y + 5. Boundary rows always get a swatch
        /// (gray if no boundary is set), material rows get one only when a material is assigned,
        /// and other rows show text only.
        /// </summary>
        private void DrawMaterialCell(object sender, CellPaintEventArgs e)
        {
            if (e.Item is not KoalaLayerViewModel vm) return;

            var g = e.Graphics;
            var rect = e.ClipRectangle;

            // Visual size for the swatch
            float size = 20f;
            float x = rect.X + 2;
            float y = rect.Y + (rect.Height - size) / 2;

            var swatchRect = new RectangleF(x, y, size, size);

            // Draw Swatch
            if (vm.IsBoundary)
            {
                DrawBoundarySwatch(g, swatchRect, vm.AssignedBoundary);
            }
            else if (vm.AssignedMaterial.HasValue)
            {
                DrawMaterialSwatch(g, swatchRect, vm.AssignedMaterial.Value);
            }

            // Draw Text
            float textX = swatchRect.Right + 8f;
            var font = SystemFonts.Label();
            float textY = rect.Y + (rect.Height - 14f) / 2f; // Adjust baseline
            var textColor = SystemColors.ControlText;

            // Switches to the highlight text colour so the text stays readable on a selected row's
            // background.
            if (e.CellState.HasFlag(CellStates.Selected))
            {
                textColor = SystemColors.HighlightText;
            }

            using (var textBrush = new SolidBrush(textColor))
            {
                g.DrawText(font, textBrush, textX, textY, vm.AssignmentInfo);
            }
        }

        /// <summary>
        /// Uses gray when there is no boundary, otherwise the parsed Color string. If parsing
        /// throws, the temperature chooses the colour: 20 gives OrangeRed, while 15 or lower gives
        /// LightSkyBlue.
        /// </summary>
        private void DrawBoundarySwatch(Graphics g, RectangleF rect, BoundaryCondition bc)
        {
            Color color = Colors.Gray;
            
            if (bc != null)
            {
                try 
                {
                    color = Color.Parse(bc.Color);
                }
                catch 
                {
                    color = bc.Temperature > 15 ? Colors.OrangeRed : Colors.LightSkyBlue;
                }
            }
            
            g.FillRectangle(color, rect);
            g.DrawRectangle(Colors.Black, rect);
        }

        private void DrawMaterialSwatch(Graphics g, RectangleF rect, Material mat)
        {
            try
            {
                // The preview is made at the swatch's truncated size and disposed after drawing.
                // Any exception from making or drawing it falls back to a gray fill.
                using var bitmap = Koala.EditLayerDialog.CreateMaterialPreview(mat, (int)rect.Width, (int)rect.Height);

                // Draw bitmap at rect location
                g.DrawImage(bitmap, rect.Location);
            }
            catch
            {
                g.FillRectangle(Colors.Gray, rect);
            }
        }

        /// <summary>
        /// A press records a start point, and a move of more than 5 px in either axis starts a
        /// drag. The drag carries the source row's index as text under a custom format. A drop on
        /// another row moves the source row to that row's index and saves the new order.
        /// </summary>
        private void SetupDragDrop()
        {
            _grid.MouseDown += (s, e) =>
            {
                if (e.Buttons == MouseButtons.Primary)
                    _dragStart = e.Location;
            };

            _grid.MouseUp += (s, e) =>
            {
                _dragStart = null;
            };

            _grid.MouseMove += (s, e) =>
            {
                if (e.Buttons == MouseButtons.Primary && _dragStart != null)
                {
                    var dx = e.Location - _dragStart.Value;
                    // If moved more than a few pixels, start drag
                    if (Math.Abs(dx.X) > 5 || Math.Abs(dx.Y) > 5)
                    {
                        var start = _dragStart.Value;
                        // Cleared before DoDragDrop so mouse moves while dragging cannot start a
                        // second drag.
                        _dragStart = null; // Reset to avoid multiple drags

                        var cell = _grid.GetCellAt(start);
                        if (cell != null && cell.Item is KoalaLayerViewModel vm)
                        {
                            DataObject data = new DataObject();
                            // Store index as string
                            int index = _data.IndexOf(vm);
                            data.SetString(index.ToString(), "KoalaLayerIndex");
                            _grid.DoDragDrop(data, DragEffects.Move);
                        }
                    }
                }
            };

            _grid.DragOver += (s, e) =>
            {
                // Only drags carrying the custom index format are accepted; others keep the
                // default effect and cannot drop here.
                if (e.Data.Contains("KoalaLayerIndex"))
                {
                    e.Effects = DragEffects.Move;
                }
            };

            _grid.DragDrop += (s, e) =>
            {
                if (e.Data.Contains("KoalaLayerIndex"))
                {
                    try
                    {
                        // Example: with rows A, B, C, dragging row 0 onto C moves A to index 2,
                        // giving B, C, A. A drop outside any row, or onto the source row, does
                        // nothing. Exceptions from parsing, moving or saving are discarded by the
                        // empty catch.
                        if (int.TryParse(e.Data.GetString("KoalaLayerIndex"), out int oldIndex))
                        {
                            var destCell = _grid.GetCellAt(e.Location);
                            if (destCell != null && destCell.Item is KoalaLayerViewModel destVm)
                            {
                                int newIndex = _data.IndexOf(destVm);
                                if (newIndex >= 0 && newIndex != oldIndex)
                                {
                                    _data.Move(oldIndex, newIndex);
                                    _grid.SelectRow(newIndex);
                                    SaveAssignments();
                                }
                            }
                        }
                    }
                    catch { }
                }
            };
        }

        private void SetupContextMenu()
        {
            var cm = new ContextMenu();

            var assignItem = new ButtonMenuItem { Text = "Assign Material/Boundary..." };
            assignItem.Click += (s, e) =>
            {
                if (_grid.SelectedItem is KoalaLayerViewModel vm)
                {
                    OpenAssignmentDialog(vm);
                }
            };
            cm.Items.Add(assignItem);

            var clearItem = new ButtonMenuItem { Text = "Clear Assignment" };
            clearItem.Click += OnClearAssignment;
            cm.Items.Add(clearItem);

            this._grid.ContextMenu = cm;
        }

        private void OpenAssignmentDialog(KoalaLayerViewModel vm)
        {
            // Unit settings are synced to the current document before the dialog opens.
            KoalaUtils.SyncUnitSettings(RhinoDoc.FromRuntimeSerialNumber(_currentDocSn));
            var dlg = new Koala.UnifiedSelectionDialog(vm.IsBoundary);
            var result = dlg.ShowModal(this);
            // A null result means the dialog was cancelled, so the row and storage are left
            // unchanged.
            if (result != null)
            {
                // A material result clears the boundary fields and a boundary result clears the
                // material, so a row holds at most one assignment. Any other non-null result still
                // reloads the row and saves it unchanged.
                if (result is Material mVal)
                {
                    vm.IsBoundary = false;
                    vm.AssignedMaterial = mVal;
                    vm.AssignedBoundary = null;
                }
                else if (result is BoundaryCondition bVal)
                {
                    vm.IsBoundary = true;
                    vm.AssignedBoundary = bVal;
                    vm.AssignedMaterial = null;
                }

                int index = _data.IndexOf(vm);
                // ReloadData redraws the changed row, because changing row properties does not
                // change the collection.
                if (index >= 0)
                    _grid.ReloadData(index);

                SaveAssignments();
            }
        }

        private void OnClearAssignment(object sender, EventArgs e)
        {
            // Resets the row to its unassigned state and saves, even when it had no assignment.
            if (_grid.SelectedItem is KoalaLayerViewModel vm)
            {
                vm.AssignedMaterial = null;
                vm.AssignedBoundary = null;
                vm.IsBoundary = false;
                
                int index = _data.IndexOf(vm);
                if (index >= 0)
                    _grid.ReloadData(index);

                SaveAssignments();
            }
        }

        private void OnMoveUp(object sender, EventArgs e)
        {
            if (_grid.SelectedItem is KoalaLayerViewModel vm)
            {
                int index = _data.IndexOf(vm);
                // The top row cannot move up, and the bottom row cannot move down.
                // Either case ends without saving.
                if (index > 0)
                {
                    // The moved row is selected again so repeated clicks keep moving it; for
                    // example, index 3 becomes 2.
                    _data.Move(index, index - 1);
                    _grid.SelectRow(index - 1);
                    SaveAssignments();
                }
            }
        }

        private void OnMoveDown(object sender, EventArgs e)
        {
            if (_grid.SelectedItem is KoalaLayerViewModel vm)
            {
                int index = _data.IndexOf(vm);
                if (index < _data.Count - 1)
                {
                    // SelectedItem always comes from _data, so index is at least 0 here and index
                    // + 1 stays within the rows.
                    _data.Move(index, index + 1);
                    _grid.SelectRow(index + 1);
                    SaveAssignments();
                }
            }
        }

        /// <summary>
        /// Loads the stored settings so fields other than Layers are kept. It then replaces Layers
        /// with one entry per row, in grid order, and writes them back. That order is what the next
        /// refresh shows first. Listeners are told after every save, including saves from
        /// reordering.
        /// </summary>
        public void SaveAssignments()
        {
            var doc = RhinoDoc.FromRuntimeSerialNumber(_currentDocSn);
            if (doc == null) return;

            // Load existing settings to preserve global metadata
            var storedSettings = KoalaDocumentData.Load(doc);
            storedSettings.Layers.Clear();

            foreach (var vm in _data)
            {
                storedSettings.Layers.Add(new KoalaLayerAssignment
                {
                    LayerId = vm.LayerId,
                    LayerName = vm.LayerName,
                    IsBoundary = vm.IsBoundary,
                    AssignedMaterial = vm.AssignedMaterial,
                    AssignedBoundary = vm.AssignedBoundary
                });
            }

            KoalaDocumentData.Save(doc, storedSettings);
            AssignmentsChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
