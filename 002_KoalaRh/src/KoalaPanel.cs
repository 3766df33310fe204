/*
 * Hosts a dockable panel that collects layer assignments and a voxel size, runs a voxel simulation
 * on the active document and shows the result grid. Documents are tracked by runtime serial
 * number. The voxel size is stored in the document through KoalaDocumentData. Result grids and
 * view settings live only in an in-memory map that is saved before a document switch and restored
 * after it. The model unit system decides how the stepper shows the size, which is always kept in
 * meters internally. A run shows progress, can be cancelled, and hands its grid back to the
 * document it ran on.
 */
using System;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.UI;
using Eto.Forms;
using Eto.Drawing;
using Koala;
using Rhino.Geometry;


using System.Collections.Generic;
using System.Linq;
using KoalaRh.Controls;
using KoalaSolver;
using System.Collections.ObjectModel;

namespace KoalaRh
{
    [System.Runtime.InteropServices.Guid("AC405E72-069E-4D24-811C-845143306B33")]
    public class KoalaPanel : Panel, IPanel
    {
        /// <summary>
        /// Read from the class attribute; this id is what the command uses to open and close the
        /// panel.
        /// </summary>
        public static Guid PanelId => typeof(KoalaPanel).GUID;

        public event EventHandler SimulateClicked;

        public ObservableCollection<KoalaLayerViewModel> LayerData => _layerControl.LayerData;
        private KoalaLayerListControl _layerControl;
        private KoalaResultControl _resultControl;
        private TextArea _consoleBox;
        private NumericStepper _voxelSizeStepper;
        private Label _lblVoxelLabel;
        private Label _lblEstimate;
        /// <summary>
        /// Always in meters, whatever the model unit; the stepper shows this value divided by
        /// _scaleToMeters.
        /// </summary>
        public double VoxelSizeMeters => _voxelSizeMeters;
        private const double MinVoxelSizeMeters = 0.001; // Safety floor

        /// <summary>
        /// Meters per model unit, e.g. 0.001 for millimeters; set in UpdateUnitSystem.
        /// </summary>
        private double _scaleToMeters = 1.0;
        private double _voxelSizeMeters = 0.05; // Internal storage in Meters
        /// <summary>
        /// Results and view settings per document, keyed by runtime serial number. Entries exist
        /// only in memory and are removed when that serial reports a new or opened document.
        /// </summary>
        private Dictionary<uint, PanelState> _states = new Dictionary<uint, PanelState>();
        private uint _currentDocSn;

        public ProgressBar SimProgressBar => _progressBar;
        private ProgressBar _progressBar;
        private Button _btnCancelSim;
        private System.Threading.CancellationTokenSource _simCts;
        
        // Keep last result for drawing/export
        private VoxelGrid _lastGrid;

        public KoalaPanel()
        {
             InitializeComponents();
             
             // Binds to whatever document is active when the panel is built; later switches arrive
             // through PanelShown.
             var doc = Rhino.RhinoDoc.ActiveDoc;
             if (doc != null)
             {
                  _currentDocSn = doc.RuntimeSerialNumber;
                  KoalaUtils.SyncUnitSettings(doc); // Sync unit settings from file
                  _layerControl.SetAssociatedDocument(_currentDocSn);
                  _resultControl.SetAssociatedDocument(_currentDocSn);
             }

             // These are static events; Dispose removes the handlers, because a static event would
             // otherwise keep the panel reachable.
             RhinoDoc.EndOpenDocument += OnReset;
             RhinoDoc.NewDocument += OnReset;
             RhinoDoc.DocumentPropertiesChanged += OnDocumentPropertiesChanged;
        }

        protected override void Dispose(bool disposing)
        {
            RhinoDoc.EndOpenDocument -= OnReset;
            RhinoDoc.NewDocument -= OnReset;
            RhinoDoc.DocumentPropertiesChanged -= OnDocumentPropertiesChanged;
            base.Dispose(disposing);
        }


        private void OnDocumentPropertiesChanged(object sender, Rhino.DocumentEventArgs e)
        {
            // Ignores property changes of any document other than the one the panel currently
            // shows.
            if (e.Document == null || e.Document.RuntimeSerialNumber != _currentDocSn) return;
            
            // Re-sync unit system because the active document might have changed (e.g. unit change)
            UpdateUnitSystem(e.Document);
            UpdateCellCountEstimate();
            _layerControl.RefreshUnitDisplay();
            _resultControl.UpdateResultView();
        }

        public void SetAssociatedDocument(uint docSn)
        {
            if (_currentDocSn != docSn)
            {
                // Has to run before _currentDocSn changes, since SaveState files the state under
                // the current serial.
                SaveState(); // Save current doc results

                _currentDocSn = docSn;
                KoalaUtils.SyncUnitSettings(RhinoDoc.FromRuntimeSerialNumber(docSn));
                _layerControl.SetAssociatedDocument(docSn);
                _resultControl.SetAssociatedDocument(docSn);
                
                // Runs after the child controls are switched, so the restored results land in the
                // new document's views.
                LoadState(_currentDocSn); // Load new doc results
            }
        }

        private void SaveState()
        {
             // Verify doc validity before saving
             if (RhinoDoc.FromRuntimeSerialNumber(_currentDocSn) == null) return; // Doc closed

             // Reuses an existing entry, so a grid set by SetResults or by a finished run is
             // updated in place rather than replaced.
             if (!_states.TryGetValue(_currentDocSn, out var state))
             {
                 state = new PanelState();
                 _states[_currentDocSn] = state;
             }
             state.Grid = _lastGrid;
             state.SliceIndex = _resultControl.SliceIndex;
             state.ViewPlaneIndex = _resultControl.ViewPlaneIndex;
             state.VizMode = _resultControl.CurrentVizMode;
             state.ShowIn3D = _resultControl.ShowIn3D;
        }

        /// <summary>
        /// With no saved entry the result view is cleared, while layer assignments are left as they
        /// are.
        /// </summary>
        private void LoadState(uint docSerialNumber)
        {
            if (_states.TryGetValue(docSerialNumber, out var state))
            {
                _lastGrid = state.Grid;
                _resultControl.RestoreState(state.Grid, state.SliceIndex, state.ViewPlaneIndex, state.VizMode, state.ShowIn3D);
            }
            else
            {
                _lastGrid = null;
                _resultControl.ClearResults();
                
                // Do NOT clear settings (Material/Boundary assignments) on document switch!
            }
        }

        /// <summary>
        /// Snapshot of one document's result grid together with how it was being viewed.
        /// </summary>
        private class PanelState
        {
             public VoxelGrid Grid;
             public int SliceIndex;
             public int ViewPlaneIndex;
             public VisualizationType VizMode;
             public bool ShowIn3D;
        }
        


        /// <summary>
        /// Runs for new and opened documents and drops any cached entry for that serial, so stale
        /// results are not restored. When it is the panel's own document, the later LoadState call
        /// finds no entry and clears the result view.
        /// </summary>
        private void OnReset(object sender, DocumentEventArgs e)
        {
             if (e.Document != null) 
             {
                 if (_states.ContainsKey(e.Document.RuntimeSerialNumber)) _states.Remove(e.Document.RuntimeSerialNumber);
                 
                 // Clear conduit if this is the current doc
                 if (_currentDocSn == e.Document.RuntimeSerialNumber)
                 {
                     _resultControl.ClearConduit();
                 }
             }

             if (_currentDocSn == e.Document.RuntimeSerialNumber)
             {
                 KoalaUtils.SyncUnitSettings(e.Document);
                 _layerControl.SetAssociatedDocument(e.Document.RuntimeSerialNumber);
                 _resultControl.SetAssociatedDocument(e.Document.RuntimeSerialNumber);
                 
                 LoadState(e.Document.RuntimeSerialNumber);
             }
        }

        /// <summary>
        /// Initializes the UI controls for the Koala Panel.
        /// </summary>
        private void InitializeComponents()
        {
            _layerControl = new KoalaLayerListControl();
            // The event carries the document and, optionally, a stored voxel size in meters. A
            // missing size passes -1, so UpdateUnitSystem keeps the current size.
            _layerControl.LayerListRefreshed += (s, e) => {
                if (e.Item1 != null)
                {
                    UpdateUnitSystem(e.Item1, e.Item2 ?? -1);
                }
                UpdateCellCountEstimate();
            };
            _layerControl.AssignmentsChanged += (s, e) => {
                UpdateCellCountEstimate();
            };

            _resultControl = new KoalaResultControl(); 
            
            _consoleBox = new TextArea { ReadOnly = true, Font = new Font("Menlo", 10), Text = "", Wrap = false, Height = 80 };
            // The startup log shows the license details before any run.
            LogToConsole("Hardware ID: " + LicenseCheck.GetHardwareID());
            LogToConsole("License file available: " + LicenseCheck.IsValidLicenseAvailable());
            LogToConsole("Status: " + LicenseCheck.GetLicenseStatus());
            LogToConsole("Ready.");

            // Voxel Size (Dynamic Units handled in UpdateUnitSystem)
            _voxelSizeStepper = new NumericStepper { Value = 0.05, Increment = 0.01, DecimalPlaces = 3, MinValue = MinVoxelSizeMeters, MaxValue = 1000, Width = 80 };
            _voxelSizeStepper.ValueChanged += OnVoxelSizeChanged;
            _lblVoxelLabel = new Label { Text = "Voxel Size (m):", VerticalAlignment = VerticalAlignment.Center };
            _lblEstimate = new Label { Text = "-", VerticalAlignment = VerticalAlignment.Center, Font = SystemFonts.Default(10), TextColor = Colors.Gray };

            var voxelLayout = new TableLayout
            {
                Rows = { new TableRow(
                    new TableCell(_lblVoxelLabel), 
                    new TableCell(_voxelSizeStepper), 
                    new TableCell(_lblEstimate),
                    null) }, // Spacer
                Spacing = new Size(5, 5)
            };

            
            // Progress Bar & Cancel
             this._progressBar = new ProgressBar { MinValue = 0, MaxValue = 100, Visible = false, Height = 20 };
             this._btnCancelSim = new Button { Text = "✕", Width = 20, Height = 20, Visible = false, ToolTip = "Cancel simulation" };
             _btnCancelSim.Click += OnCancelSimulation;
             
             var progressLayout = new TableLayout {
                 Spacing = new Size(5, 5),
                 Rows = { new TableRow(
                     new TableCell(_progressBar, true), 
                     new TableCell(_btnCancelSim, false)
                 )}
             };
            
            // Simulate Button
            var btnSimulate = new Button { Text = "Simulate", Height = 40, Font = SystemFonts.Bold() };
            btnSimulate.Click += OnRunSimulation;

            var layout = new DynamicLayout { DefaultSpacing = new Size(5, 5), Padding = new Padding(10) };
            
            // yscale lets the layer list take the spare height.
            layout.Add(_layerControl, yscale: true);
            layout.Add(voxelLayout);
            layout.Add(_consoleBox);
            layout.Add(progressLayout);
            layout.Add(btnSimulate);
            
            layout.Add(_resultControl);

            Content = layout;
        }
        


        /// <summary>
        /// Records the grid in the current document's state, so switching away and back restores
        /// it. In a fresh entry, the slice and view fields stay at their defaults until SaveState
        /// fills them.
        /// </summary>
        public void SetResults(VoxelGrid grid)
        {
            _lastGrid = grid;

             // Save state
             if (!_states.TryGetValue(_currentDocSn, out var state))
             {
                 state = new PanelState();
                 _states[_currentDocSn] = state;
             }
             state.Grid = grid;
             
             _resultControl.SetResults(grid);
        }

        public void SetStatus(string msg)
        {
            LogToConsole(msg);
        }

        /// <summary>
        /// Each line gets an HH:mm:ss prefix; moving the caret to the end keeps the newest line in
        /// view.
        /// </summary>
        public void LogToConsole(string msg)
        {
            if (_consoleBox != null)
            {
                string time = DateTime.Now.ToString("HH:mm:ss");
                string line = $"[{time}] {msg}";
                if (string.IsNullOrEmpty(_consoleBox.Text))
                    _consoleBox.Text = line;
                else
                    _consoleBox.Text += Environment.NewLine + line;
                
                _consoleBox.CaretIndex = _consoleBox.Text.Length;
            }
        }
        
        public void PanelShown(uint documentSerialNumber, ShowPanelReason reason)
        {
            // A serial of 0 is skipped, so the panel keeps its current document.
            if (documentSerialNumber > 0)
            {
                SetAssociatedDocument(documentSerialNumber);
            }
        }
        public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason) { }
        public void PanelClosing(uint documentSerialNumber, bool onCloseDocument) { }

        /// <summary>
        /// Sets up the stepper for the model unit. For millimeters the scale is 0.001, giving a
        /// minimum of 1 mm with 1 decimal. For centimeters the scale is 0.01, giving a minimum of
        /// 0.1 cm with 2 decimals. For meters the scale is 1, giving a minimum of 0.001 m with 4
        /// decimals. In every case the maximum is 100 m expressed in model units, and the step
        /// equals the minimum.
        /// </summary>
        public void UpdateUnitSystem(RhinoDoc doc, double loadedVoxelSizeMeters = -1)
        {
             KoalaUtils.SyncUnitSettings(doc);
             var unitSystem = doc.ModelUnitSystem;
             _scaleToMeters = RhinoMath.UnitScale(unitSystem, UnitSystem.Meters);

             _lblVoxelLabel.Text = $"Voxel Size ({unitSystem}):";
             
             // Apply loaded size if provided
             if (loadedVoxelSizeMeters > 0)
             {
                 _voxelSizeMeters = loadedVoxelSizeMeters;
             }

             // Ensure defaults and valid ranges
             if (_voxelSizeMeters < MinVoxelSizeMeters) _voxelSizeMeters = MinVoxelSizeMeters;
             
             // Sizes below 1 mm have already been raised to 1 mm; this is that floor expressed in
             // model units.
             double minVal = MinVoxelSizeMeters / _scaleToMeters;
             
             int dec = 3;
             if (_scaleToMeters < 0.01) dec = 1;
             else if (_scaleToMeters < 0.1) dec = 2;
             else dec = 4;

             if (_voxelSizeStepper != null)
             {
                 // The handler is detached while the stepper is rewritten, so setting Value does
                 // not trigger OnVoxelSizeChanged and save to the document as a side effect.
                 _voxelSizeStepper.ValueChanged -= OnVoxelSizeChanged;
                 _voxelSizeStepper.DecimalPlaces = dec;
                 _voxelSizeStepper.MinValue = minVal;
                 _voxelSizeStepper.MaxValue = 100.0 / _scaleToMeters;
                 _voxelSizeStepper.Increment = minVal;
                 _voxelSizeStepper.Value = _voxelSizeMeters / _scaleToMeters;
                 _voxelSizeStepper.ValueChanged += OnVoxelSizeChanged;
             }
        }

        private void OnVoxelSizeChanged(object sender, EventArgs e)
        {
            // Converts the displayed value back to meters, e.g. 50 in a millimeter model gives
            // 0.05 m.
            _voxelSizeMeters = _voxelSizeStepper.Value * _scaleToMeters;
            UpdateCellCountEstimate();
            SaveSettings();
        }

        /// <summary>
        /// Loads the stored data and overwrites only the voxel size, so layers and legend settings
        /// are written back unchanged.
        /// </summary>
        private void SaveSettings()
        {
            var doc = RhinoDoc.FromRuntimeSerialNumber(_currentDocSn);
            if (doc == null) return;
            
            var data = KoalaDocumentData.Load(doc);
            data.VoxelSize = _voxelSizeMeters;
            KoalaDocumentData.Save(doc, data);
        }

        /// <summary>
        /// Estimates the grid size from the union of bounding boxes of objects on assigned layers,
        /// converted to meters and split per axis by the solver's cell count. The label shows "-"
        /// when there is no document, no rows, no assigned geometry, or when any exception occurs.
        /// </summary>
        private void UpdateCellCountEstimate()
        {
            var doc = RhinoDoc.FromRuntimeSerialNumber(_currentDocSn);
            var data = _layerControl.LayerData;
            if (doc == null || data.Count == 0) { _lblEstimate.Text = "-"; return; }

            try
            {
                var voxel = _voxelSizeMeters;
                if (voxel <= 0) { _lblEstimate.Text = "-"; return; }

                // An empty box is invalid, so the check below shows "-" if no geometry is found.
                var bbox = BoundingBox.Empty;
                foreach(var row in data)
                {
                    if (row.AssignedMaterial.HasValue || row.AssignedBoundary != null)
                    {
                        var layer = doc.Layers.FindId(row.LayerId);
                        if (layer != null)
                        {

                            var objs = doc.Objects.FindByLayer(layer);
                            if(objs!=null)
                            {
                                foreach(var o in objs)
                                {
                                    var b = o.Geometry.GetBoundingBox(false);
                                    if (b.IsValid) bbox.Union(b);
                                }
                            }
                        }
                    }
                }

                if (!bbox.IsValid) { _lblEstimate.Text = "-"; return; }

                var dims = bbox.Diagonal;
                double scale = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
                double sx = dims.X * scale;
                double sy = dims.Y * scale;
                double sz = dims.Z * scale;

                int nx = Solver3D.CellCount(sx, voxel);
                int ny = Solver3D.CellCount(sy, voxel);
                int nz = Solver3D.CellCount(sz, voxel);
                
                // Multiplied as long values: three axes of 2000 cells give 8e9, which is beyond
                // int range.
                long total = (long)nx * ny * nz;
                
                // A suffix applies only when the total is strictly above a threshold. For example,
                // 2,500,000 shows "~2.5M voxels", while exactly 1,000,000 shows "~1000.0k voxels".
                string suffix = "";
                double val = total;
                if (total > 1000000) { val /= 1000000.0; suffix = "M"; }
                else if (total > 1000) { val /= 1000.0; suffix = "k"; }
                
                _lblEstimate.Text = $"~{val:F1}{suffix} voxels";
            }
            catch
            {
                _lblEstimate.Text = "-";
            }
        }



        /// <summary>
        /// Returns the temperature span of a grid, skipping values at or below -200. A null grid,
        /// null temperatures, or no value above that threshold leave the 0 to 100 default.
        /// </summary>
        public static void GetTemperatureRangeStatic(VoxelGrid grid, out double minT, out double maxT)
        {
            minT = 0; maxT = 100;
            if(grid==null || grid.Temperatures == null) return;
            
            double min = double.MaxValue;
            double max = double.MinValue;
            
            bool hasData = false;
            int len = grid.Temperatures.Length;
            for(int i=0; i<len; i++) 
            { 
                var t = grid.Temperatures[i]; 
                if(t > -200) // Valid threshold
                {
                    if(t < min) min = t; 
                    if(t > max) max = t; 
                    hasData = true;
                }
            }
            
            if(hasData) 
            { 
                minT = min; 
                maxT = max; 
            }
        }

        /// <summary>
        /// Declared async void because it handles a button click; every exception is caught here,
        /// so none leaves the handler.
        /// </summary>
        private async void OnRunSimulation(object sender, EventArgs e)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            
            // Check License
            if (!LicenseCheck.IsValidLicenseAvailable())
            {
                // Without a license, the dialog is shown and no run starts.
                var dlg = new Koala.LicenseDialog();
                dlg.ShowModal(this);
                return;
            }
            SimProgressBar.Visible = true;
            SimProgressBar.Value = 0;
            _btnCancelSim.Visible = true;

            // Kept in a local so the finally block can tell whether a newer run has since replaced
            // _simCts.
            var cts = _simCts = new System.Threading.CancellationTokenSource();

            try
            {
                TrackSimulationEvent();
                
                // doc was captured before the await, so the result stays tied to that document
                // even if the user switches while the run is in progress.
                var result = await Logic.KoalaSimulationRunner.RunSimulationAsync(doc, this.LayerData.ToList(), this.VoxelSizeMeters,
                    (status) => SetStatus(status),
                    (log) => LogToConsole(log),
                    (progress) => SimProgressBar.Value = progress,
                    _simCts.Token);

                // A document switched away from during the run gets the result in its saved state.
                if (result != null && doc.RuntimeSerialNumber == _currentDocSn)
                {
                    SetResults(result);
                }
                else if (result != null && _states.TryGetValue(doc.RuntimeSerialNumber, out var docState))
                {
                    // When that document has no saved entry, the result is not kept anywhere.
                    docState.Grid = result;
                }

                // Leaves the finished bar visible for two seconds before hiding it.
                await System.Threading.Tasks.Task.Delay(2000);
                SimProgressBar.Visible = false;
            }
            catch (OperationCanceledException)
            {
                LogToConsole("Simulation cancelled.");
                SimProgressBar.Visible = false;
            }
            catch (Exception)
            {
                // Other exceptions only hide the bar, without a console message.
                SimProgressBar.Visible = false;
            }
            finally
            {
                // Runs on every path, so the cancel button never stays visible and the token
                // source is always released; a run started meanwhile keeps its own button and source.
                if (_simCts == cts)
                {
                    _btnCancelSim.Visible = false;
                    _simCts = null;
                }
                cts.Dispose();
            }
        }

        private void OnCancelSimulation(object sender, EventArgs e)
        {
            // _simCts is null when no run is active, so a click then does nothing.
            _simCts?.Cancel();
        }

        /// <summary>
        /// Collects the Rhino and plugin version strings, falling back to "unknown" for each, and
        /// reports one run event whose name includes the platform.
        /// </summary>
        private void TrackSimulationEvent()
        {
            string rhinoVersion = "unknown";
            string pluginVersion = "unknown";

            try
            {
                rhinoVersion = Rhino.RhinoApp.Version.ToString();
                pluginVersion = this.GetType().Assembly.GetName().Version?.ToString() ?? "unknown";
            }
            catch
            {
                // ignore errors fetching version
            }

            // Any platform other than Windows NT is reported as mac.
            string platform = Environment.OSVersion.Platform == PlatformID.Win32NT ? "win" : "mac";

            KoalaSolver.Analytics.TrackSimulation(
                "run_simulation_rhino_" + platform,
                "rhino",
                rhinoVersion,
                pluginVersion
            );
        }
    }
}
