/*
 * Shows a voxel simulation result in Rhino as one slice of a VoxelGrid, picked by a plane
 * drop-down (XY, XZ, YZ) and a slider that is kept equal to a numeric stepper. The control holds
 * the grid, the visualization mode and the 3D toggle as state. Most changes end in
 * UpdateResultView, which looks up the associated Rhino document by runtime serial number and
 * tells a KoalaDisplayConduit to rebuild or clear the slice before redrawing. The document lookups
 * use the serial number given to SetAssociatedDocument, so slices are drawn for that document. A
 * bottom row of buttons bakes and exports, loads and saves .kvox files, and opens the settings,
 * about, license and Psi/Chi dialogs.
 */
using System;
using System.IO;
using Eto.Drawing;
using Eto.Forms;
using KoalaSolver;
using KOALAUI;
using LicenseDialog = Koala.LicenseDialog;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using KoalaRh;

namespace KoalaRh.Controls
{
    public class KoalaResultControl : Panel
    {
        private Slider _sliceSlider;
        private NumericStepper _sliceIndexStepper;
        private DropDown _viewPlaneDropDown;
        private Button _btnGeometry;
        private Button _btnThermal;
        private Button _btnFlux;
        private Button _btnRH;
        private Button _btnShowIn3D;
        /// <summary>
        /// A null grid means there are no results, and most handlers below return early in that
        /// case.
        /// </summary>
        private VoxelGrid _currentGrid;
        private KoalaDisplayConduit _conduit;
        /// <summary>
        /// Holds the document's runtime serial number rather than the document object, and it is
        /// resolved again each time it is used.
        /// </summary>
        private uint _currentDocSn;

        private VisualizationType _currentVizMode = VisualizationType.Thermal;
        private bool _showIn3D = true;

        public VisualizationType CurrentVizMode => _currentVizMode;
        public bool ShowIn3D => _showIn3D;
        /// <summary>
        /// Reads the slider, not the stepper; their ValueChanged handlers keep the two equal.
        /// </summary>
        public int SliceIndex => _sliceSlider.Value;
        public int ViewPlaneIndex => _viewPlaneDropDown.SelectedIndex;
        public KoalaDisplayConduit Conduit => _conduit;

        public KoalaResultControl()
        {
            // The conduit is created before InitializeComponents, which sets its Enabled flag.
            _conduit = new KoalaDisplayConduit();
            InitializeComponents();
        }

        /// <summary>
        /// Gives the conduit the legend settings stored with this document. If no document matches
        /// the serial number, the conduit keeps the settings it already had.
        /// </summary>
        public void SetAssociatedDocument(uint docSn)
        {
            _currentDocSn = docSn;
            // Re-load settings for this doc
            var doc = RhinoDoc.FromRuntimeSerialNumber(_currentDocSn);
            if (doc != null)
            {
                var data = KoalaDocumentData.Load(doc);
                _conduit.Settings = data.LegendSettings;
            }
        }

        /// <summary>
        /// A null grid is stored but nothing else changes, so the slider and the conduit's display
        /// stay as they were; ClearResults is what empties them.
        /// </summary>
        public void SetResults(VoxelGrid grid)
        {
            _currentGrid = grid;
            if (_currentGrid != null)
            {
                // Limits come first so the midpoint uses the new range. For example, on the XY
                // plane with Nz = 21 the maximum is 20 and the view opens at slice 10.
                UpdateSliderLimits();
                int mid = _sliceSlider.MaxValue / 2;
                _sliceSlider.Value = mid;
                _sliceIndexStepper.Value = mid;

                // An explicit update is needed because setting the slider to the value it already
                // holds may not raise ValueChanged.
                UpdateResultView();
            }
        }

        /// <summary>
        /// Puts the slider back to its default 0–10 range at slice 0, clears this document's slice
        /// from the conduit and redraws if the document is found.
        /// </summary>
        public void ClearResults()
        {
            _currentGrid = null;
            _sliceSlider.MaxValue = 10;
            _sliceSlider.Value = 0;
            _conduit.Clear(_currentDocSn);
            RhinoDoc.FromRuntimeSerialNumber(_currentDocSn)?.Views.Redraw();
        }

        /// <summary>
        /// The grid and plane are restored before UpdateSliderLimits so that the maximum matches
        /// the restored plane. If the saved slice is above the new maximum, the slider keeps its
        /// current value, and UpdateResultView caps that value. A null grid falls through to
        /// ClearResults.
        /// </summary>
        public void RestoreState(VoxelGrid grid, int sliceIndex, int viewPlaneIndex, VisualizationType vizMode, bool showIn3D)
        {
            _currentGrid = grid;
            _viewPlaneDropDown.SelectedIndex = viewPlaneIndex;
            _currentVizMode = vizMode;
            _showIn3D = showIn3D;
            _btnShowIn3D.Text = _showIn3D ? "👁️" : "❌";

            UpdateVizButtons();

            if (_currentGrid != null)
            {
                UpdateSliderLimits();
                if (sliceIndex <= _sliceSlider.MaxValue)
                {
                    _sliceSlider.Value = sliceIndex;
                }
                UpdateResultView();
            }
            else
            {
                ClearResults();
            }
        }

        public void ClearConduit()
        {
            _conduit.Clear(_currentDocSn);
        }

        private void InitializeComponents()
        {
            // One size serves for button heights and for the width of the square icon buttons.
            int h = 30;
            int w = h;

            _btnGeometry = new Button { Text = "Geometry", Height = h };
            _btnGeometry.Click += (s, e) => { SetVizMode(VisualizationType.Geometry); };

            _btnThermal = new Button { Text = "Thermal", Height = h };
            _btnThermal.Click += (s, e) => { SetVizMode(VisualizationType.Thermal); };

            _btnFlux = new Button { Text = "Flux", Height = h };
            _btnFlux.Click += (s, e) => { SetVizMode(VisualizationType.Flux); };

            _btnRH = new Button { Text = "RH", Height = h };
            _btnRH.Click += (s, e) => { SetVizMode(VisualizationType.RH); };
            
            UpdateVizButtons();

            // 1. Row 1: View Mode
            var btnLayout = new TableLayout
            {
                Rows = { new TableRow(new TableCell(_btnGeometry, true), new TableCell(_btnThermal, true), new TableCell(_btnFlux, true), new TableCell(_btnRH, true)) },
                Spacing = new Size(5, 0)
            };

            // 2. Row 2: Slice Animation
            _sliceSlider = new Slider { MinValue = 0, MaxValue = 10, SnapToTick = true, TickFrequency = 1 };
            _sliceIndexStepper = new NumericStepper { MinValue = 0, MaxValue = 10, DecimalPlaces = 0, Width = 60 };
            _viewPlaneDropDown = new DropDown();
            _viewPlaneDropDown.Items.Add("XY");
            _viewPlaneDropDown.Items.Add("XZ");
            _viewPlaneDropDown.Items.Add("YZ");
            _viewPlaneDropDown.SelectedIndex = 0;
            // A different plane slices along a different grid dimension, so the limits are
            // recomputed before the redraw.
            _viewPlaneDropDown.SelectedValueChanged += (s, e) =>
            {
                UpdateSliderLimits();
                UpdateResultView();
            };

            // The equality checks stop the slider and the stepper from writing back to each other
            // without end. Both handlers still call UpdateResultView, so one move can redraw
            // twice.
            _sliceSlider.ValueChanged += (s, e) =>
            {
                if (_sliceIndexStepper.Value != _sliceSlider.Value) _sliceIndexStepper.Value = _sliceSlider.Value;
                UpdateResultView();
            };
            _sliceIndexStepper.ValueChanged += (s, e) =>
            {
                if (_sliceSlider.Value != (int)_sliceIndexStepper.Value) _sliceSlider.Value = (int)_sliceIndexStepper.Value;
                UpdateResultView();
            };

            var btnBake = new Button { Text = "🍳", ToolTip = "Bake Slice", Width = w }; 
            btnBake.Click += OnBakeSlice;

            var btnBakePts = new Button { Text = "🎲", ToolTip = "Bake Pts", Width = w, Height = h }; 
            btnBakePts.Click += OnBakePoints;
            
            var btnExportImg = new Button { Text = "🖼️", ToolTip = "Export Slice Drawing", Width = w, Height = h };
            btnExportImg.Click += OnExportImage;

            _btnShowIn3D = new Button { Text = "👁️", ToolTip = "Toggle 3D", Width = w };
            _btnShowIn3D.Click += (s, e) =>
            {
                _showIn3D = !_showIn3D;
                _btnShowIn3D.Text = _showIn3D ? "👁️" : "❌";
                UpdateResultView(); // Redraw/Clear
            };
            _btnShowIn3D.Text = _showIn3D ? "👁️" : "❌";

            // The conduit stays enabled throughout; what it draws is controlled only through
            // UpdateSlice and Clear.
            _conduit.Enabled = true; // Always ready

            var sliceLayout = new TableLayout
            {
                Rows = {
                    new TableRow(
                        _btnShowIn3D,
                        new Label { Text = "Plane:" }, _viewPlaneDropDown, 
                        new Label { Text = "Slider:" }, new TableCell(_sliceSlider, true), _sliceIndexStepper
                    )
                },
                Spacing = new Size(5, 5)
            };

            // 3. Row 3: File and Settings
            var btnLoad = new Button { Text = "📂", ToolTip = "Load .kvox", Width = w, Height = h };
            btnLoad.Click += OnLoadVoxelData;

            var btnSave = new Button { Text = "💾", ToolTip = "Save .kvox", Width = w, Height = h };
            btnSave.Click += OnSaveVoxelData;

            var btnSettings = new Button { Text = "⚙️", ToolTip = "Legend Settings", Width = w, Height = h };
            btnSettings.Click += OnSettings;

            var btnAbout = new Button { Text = "ℹ️", ToolTip = "About Koala", Width = w, Height = h };
            btnAbout.Click += OnAbout;
            var btnLicense = new Button { Text = "\uFE0F🔑", ToolTip = "License Management", Width = w, Height = h };
            btnLicense.Click += OnLicense;

            var btnPsiChi = new Button { Text = "📐", ToolTip = "Psi/Chi Calculator", Width = w, Height = h };
            btnPsiChi.Click += OnPsiChiCalc;

            // The null entry leaves an empty cell between the slice and settings buttons and the
            // file, about and license buttons.
            var fileLayout = new TableLayout
            {
                Spacing = new Size(5, 5),
                Rows = {
                    new TableRow(btnBake, btnBakePts, btnExportImg, btnPsiChi, btnSettings, null, btnLoad, btnSave, btnAbout, btnLicense)
                }
            };

            var mainLayout = new DynamicLayout { DefaultSpacing = new Size(5, 5) };
            mainLayout.Add(btnLayout);
            mainLayout.Add(sliceLayout);
            mainLayout.Add(fileLayout);

            Content = mainLayout;
        }

        private void SetVizMode(VisualizationType mode)
        {
            _currentVizMode = mode;
            UpdateVizButtons();
            UpdateResultView();
        }

        /// <summary>
        /// The button for the active mode is disabled, which marks it as selected and makes a
        /// second click do nothing.
        /// </summary>
        private void UpdateVizButtons()
        {
            _btnGeometry.Enabled = _currentVizMode != VisualizationType.Geometry;
            _btnThermal.Enabled = _currentVizMode != VisualizationType.Thermal;
            _btnFlux.Enabled = _currentVizMode != VisualizationType.Flux;
            _btnRH.Enabled = _currentVizMode != VisualizationType.RH;
        }

        /// <summary>
        /// Each plane slices along the axis normal to it: XY uses Z (Nz − 1), XZ uses Y (Ny − 1)
        /// and YZ uses X (Nx − 1). For a 40×30×20 grid on XZ the range is 0..29. An unexpected
        /// drop-down index leaves the maximum at 0.
        /// </summary>
        private void UpdateSliderLimits()
        {
            if (_currentGrid == null)
            {
                _sliceSlider.MaxValue = 10;
                _sliceIndexStepper.MaxValue = 10;
                return;
            }

            int max = 0;
            if (_viewPlaneDropDown.SelectedIndex == 0) max = _currentGrid.Nz - 1;
            else if (_viewPlaneDropDown.SelectedIndex == 1) max = _currentGrid.Ny - 1;
            else if (_viewPlaneDropDown.SelectedIndex == 2) max = _currentGrid.Nx - 1;

            _sliceSlider.MaxValue = max;
            _sliceIndexStepper.MaxValue = max;
        }

        /// <summary>
        /// Maps the drop-down to the slicing axis, caps the index and then rebuilds or clears the
        /// conduit slice. Errors are written to the Rhino command line instead of being thrown,
        /// because this method runs from UI event handlers.
        /// </summary>
        public void UpdateResultView()
        {
            if (_currentGrid == null) return;
            var doc = RhinoDoc.FromRuntimeSerialNumber(_currentDocSn);
            if (doc == null) return;

            try
            {
                int index = _sliceSlider.Value;

                Axis axis = Axis.Z;
                if (_viewPlaneDropDown.SelectedIndex == 1) axis = Axis.Y;
                else if (_viewPlaneDropDown.SelectedIndex == 2) axis = Axis.X;

                int max = _sliceSlider.MaxValue;
                // For example, if the maximum has dropped to 19 while the slider is at 25, the
                // index becomes 19.
                if (index > max) index = max; // cap

                // Writing the capped value fires the slider's ValueChanged handler, which calls
                // this method again with a valid index, so this pass stops here.
                if (_sliceSlider.Value != index)
                {
                    _sliceSlider.Value = index;
                    return;
                }

                if (_conduit != null)
                {
                    if (_showIn3D)
                    {
                        _conduit.UpdateSlice(doc.RuntimeSerialNumber, _currentGrid, axis, index, _currentVizMode);
                    }
                    else
                    {
                        _conduit.Clear(doc.RuntimeSerialNumber);
                    }
                    doc.Views.Redraw();
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Error updating view: {ex.Message}");
            }
        }

        /// <summary>
        /// Unit settings are synced first so the meters-to-model-units scale is correct; a
        /// millimeter model gives a scale of 1000. The dialog edits docData.LegendSettings, and the
        /// live callback gives that same object to the conduit for preview. OK saves the settings
        /// to the document. Cancel reloads the stored settings so the preview edits are dropped.
        /// </summary>
        private void OnSettings(object sender, EventArgs e)
        {
            var doc = RhinoDoc.FromRuntimeSerialNumber(_currentDocSn);
            if (doc == null) return;

            // Ensure settings are synced so conversion is correct
            KoalaUtils.SyncUnitSettings(doc);

            var docData = KoalaDocumentData.Load(doc);
            
            // Calculate scale to convert Meters (Internal) -> Document Units
            double scale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
            string unitName = doc.ModelUnitSystem.ToString();

            var dialog = new KOALAUI.LegendSettingsDialog(docData.LegendSettings, scale, unitName, _currentVizMode, () => {
                _conduit.Settings = docData.LegendSettings;
                doc.Views.Redraw();
                UpdateResultView();
            }, 800f);

            if (dialog.ShowModal(this))
            {
                KoalaDocumentData.Save(doc, docData);
                _conduit.Settings = docData.LegendSettings;
                doc.Views.Redraw();
                UpdateResultView();
            }
            else // On Cancel the conduit takes the stored settings back from the live edits.
            {
                _conduit.Settings = KoalaDocumentData.Load(doc).LegendSettings;
                doc.Views.Redraw();
            }
        }

        private void OnAbout(object sender, EventArgs e)
        {
            var dialog = new Koala.AboutDialog();
            dialog.ShowModal(this);
        }

        private void OnLicense(object sender, EventArgs e)
        {
            var dialog = new LicenseDialog();
            dialog.ShowModal(this);
        }
        /// <summary>
        /// Uses the same drop-down-to-axis mapping as UpdateResultView, but it takes the slider
        /// value without capping it.
        /// </summary>
        private void OnBakeSlice(object sender, EventArgs e)
        {
            if (_currentGrid == null) return;
            var doc = RhinoDoc.FromRuntimeSerialNumber(_currentDocSn);
            if (doc == null) return;

            int index = _sliceSlider.Value;
            Axis axis = Axis.Z;
            if (_viewPlaneDropDown.SelectedIndex == 1) axis = Axis.Y;
            else if (_viewPlaneDropDown.SelectedIndex == 2) axis = Axis.X;

            // The slice is rebuilt for the current cut before baking, so it bakes correctly even
            // when 3D display is off and the conduit is empty; it is emptied again afterwards.
            _conduit.UpdateSlice(doc.RuntimeSerialNumber, _currentGrid, axis, index, _currentVizMode);
            _conduit.BakeToDocument(doc);
            if (!_showIn3D) _conduit.Clear(doc.RuntimeSerialNumber);
            RhinoApp.WriteLine("Slice baked.");
        }

        /// <summary>
        /// Bakes the whole voxel grid through KoalaBakeHelper, not just the visible slice.
        /// </summary>
        private void OnBakePoints(object sender, EventArgs e)
        {
            if (_currentGrid == null) return;
            var doc = RhinoDoc.FromRuntimeSerialNumber(_currentDocSn);
            if (doc != null)
            {
                KoalaBakeHelper.BakeVoxelGrid(doc, _currentGrid);
            }
        }

        /// <summary>
        /// The preview dialog gets the grid, the document serial number, the current cut and the
        /// current mode. Unlike the bake handlers, it does not look up the document first.
        /// </summary>
        private void OnExportImage(object sender, EventArgs e)
        {
            if (_currentGrid == null) return;

            int index = _sliceSlider.Value;
            Axis axis = Axis.Z;
            if (_viewPlaneDropDown.SelectedIndex == 1) axis = Axis.Y;
            else if (_viewPlaneDropDown.SelectedIndex == 2) axis = Axis.X;

            var dlg = new KoalaPlotPreviewDialog(_currentGrid, _currentDocSn, index, axis, _currentVizMode);
            dlg.ShowModal(this);
        }

        /// <summary>
        /// A grid that loads is passed to the enclosing KoalaPanel's SetResults rather than to this
        /// control's own. A null result from Load leaves everything as it was.
        /// </summary>
        private void OnLoadVoxelData(object sender, EventArgs e)
        {
            var dialog = new OpenFileDialog();
            dialog.Filters.Add(new FileFilter("Koala Voxel Data", ".kvox"));
            if (dialog.ShowDialog(this) == DialogResult.Ok)
            {
                var grid = VoxelGrid.Load(dialog.FileName);
                if (grid != null)
                {
                    FindParent<KoalaPanel>().SetResults(grid);
                }
            }
        }

        /// <summary>
        /// With no results, no save dialog opens; otherwise the current grid is written to the
        /// chosen path.
        /// </summary>
        private void OnSaveVoxelData(object sender, EventArgs e)
        {
            if (_currentGrid == null) return;

            var dialog = new SaveFileDialog();
            dialog.Filters.Add(new FileFilter("Koala Voxel Data", ".kvox"));
            if (dialog.ShowDialog(this) == DialogResult.Ok)
            {
                _currentGrid.Save(dialog.FileName);
            }
        }

        /// <summary>
        /// Needs a computed grid. The document's unit settings are synced before the calculator
        /// dialog opens on the current grid.
        /// </summary>
        private void OnPsiChiCalc(object sender, EventArgs e)
        {
            if (_currentGrid == null)
            {
                RhinoApp.WriteLine("Please run a simulation first to calculate Psi/Chi.");
                return;
            }

            // Sync needed
            var doc = RhinoDoc.FromRuntimeSerialNumber(_currentDocSn);
            KoalaUtils.SyncUnitSettings(doc);

            var dialog = new KoalaPsiChiCalculatorDialog(_currentGrid);
            dialog.ShowModal(this);
        }
    }
}
