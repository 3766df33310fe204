/*
 * Shows a resizable dialog with a preview of one slice through a voxel grid and lets the user save
 * that slice as PNG, PDF or SVG. SkiaExporter3D renders the slice to PNG in memory and the result
 * is shown in an image view. The constructor stores the grid, the document serial number and the
 * initial slice, axis and mode, builds the controls, then renders once. The mode buttons, plane
 * drop-down, slider, stepper, resize events and legend settings all lead to UpdatePreview.
 * UpdatePreview reloads the legend settings from the document on each render. The document is
 * looked up by serial number each time it is needed, so if it is gone the code uses a default
 * legend and metric units.
 */
using System;
using System.IO;
using Eto.Drawing;
using Eto.Forms;
using KoalaSolver;
using Rhino;

namespace KoalaRh
{
    public class KoalaPlotPreviewDialog : Dialog<DialogResult>
    {
        private VoxelGrid _grid;
        /// <summary>
        /// Runtime serial number, not a document reference; each use resolves it with
        /// RhinoDoc.FromRuntimeSerialNumber, and every caller handles a null result.
        /// </summary>
        private uint _docSn;
        private ImageView _imageView;
        private Slider _sliceSlider;
        private NumericStepper _sliceIndexStepper;
        private DropDown _viewPlaneDropDown;
        private Button _btnThermal, _btnFlux, _btnRH;
        
        private VisualizationType _currentVizMode;
        /// <summary>
        /// Together with _axis this picks the slice to draw; UpdatePreview lowers it when it
        /// exceeds the current slider maximum.
        /// </summary>
        private int _sliceIndex;
        /// <summary>
        /// Rewritten from the drop-down selection by UpdateSliderLimits, so after setup the
        /// drop-down is the source of truth for the axis.
        /// </summary>
        private Axis _axis;
        
        // Calculated scale for proper full view
        private float _currentScale = 800f;
        /// <summary>
        /// Cleared by the first render that reaches the scale calculation, so legend defaults are
        /// reset only once per dialog instance.
        /// </summary>
        private bool _firstRender = true;

        public KoalaPlotPreviewDialog(VoxelGrid grid, uint docSn, int initialSlice, Axis initialAxis, VisualizationType initialMode)
        {
            _grid = grid;
            _docSn = docSn;
            _sliceIndex = initialSlice;
            _axis = initialAxis;
            _currentVizMode = initialMode;
            
            Title = "Plot Preview & Export";
            ClientSize = new Size(900, 700);
            Resizable = true;

            InitializeComponents();
            
            // Re-calculate scale on resize
            this.SizeChanged += (s, e) => UpdatePreview();

            // If the image view reports a width or height of 20 or less here, UpdatePreview falls
            // back to an 800 by 600 area for the fit.
            UpdatePreview();
        }

        private void InitializeComponents()
        {
            _imageView = new ImageView();
            
            // Toolbar: Load Viz Modes
            _btnThermal = new Button { Text = "Thermal" };
            _btnThermal.Click += (s, e) => SetVizMode(VisualizationType.Thermal);

            _btnFlux = new Button { Text = "Flux" };
            _btnFlux.Click += (s, e) => SetVizMode(VisualizationType.HeatFlux);

            _btnRH = new Button { Text = "RH" };
            _btnRH.Click += (s, e) => SetVizMode(VisualizationType.RelativeHumidity);
            
            // Called before layout so the button of the initial mode already starts disabled.
            UpdateVizButtons();

            var vizLayout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                Items = { _btnThermal, _btnFlux, _btnRH }
            };

            _viewPlaneDropDown = new DropDown();
            _viewPlaneDropDown.Items.Add("XY");
            _viewPlaneDropDown.Items.Add("XZ");
            _viewPlaneDropDown.Items.Add("YZ");
            
            // Drop-down index maps to the plane's normal axis: 0 = XY (Z), 1 = XZ (Y), 2 = YZ (X);
            // UpdateSliderLimits applies the same mapping in reverse.
            if (_axis == Axis.Z) _viewPlaneDropDown.SelectedIndex = 0;
            else if (_axis == Axis.Y) _viewPlaneDropDown.SelectedIndex = 1;
            else _viewPlaneDropDown.SelectedIndex = 2;

            // Limits and _axis are updated before rendering, so UpdatePreview clamps the old index
            // against the new plane's maximum.
            _viewPlaneDropDown.SelectedValueChanged += (s, e) => {
                UpdateSliderLimits();
                UpdatePreview();
            };

            _sliceSlider = new Slider { MinValue = 0, SnapToTick = true, TickFrequency = 1 };
            _sliceIndexStepper = new NumericStepper { MinValue = 0, DecimalPlaces = 0, Width = 60 };
            
            // Slider and stepper mirror each other; the inequality checks skip writing a value
            // that already matches, so the two handlers do not keep re-triggering each other.
            _sliceSlider.ValueChanged += (s, e) => {
                if (_sliceIndexStepper.Value != _sliceSlider.Value) _sliceIndexStepper.Value = _sliceSlider.Value;
                _sliceIndex = _sliceSlider.Value;
                UpdatePreview();
            };
            
            _sliceIndexStepper.ValueChanged += (s, e) => {
                // The stepper value is a double and the cast truncates it, for example 7.0 becomes
                // slice 7.
                if (_sliceSlider.Value != (int)_sliceIndexStepper.Value) _sliceSlider.Value = (int)_sliceIndexStepper.Value;
                _sliceIndex = (int)_sliceIndexStepper.Value;
                UpdatePreview();
            };
            
            // Limits are set from the grid before the initial value is assigned, so the value is
            // checked against the real slice range.
            UpdateSliderLimits();
            _sliceSlider.Value = _sliceIndex;
            _sliceIndexStepper.Value = _sliceIndex;

            var sliceLayout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                Items = { new Label { Text = "Plane:" }, _viewPlaneDropDown, new Label { Text = "Slice:" }, new StackLayoutItem(_sliceSlider, true), _sliceIndexStepper }
            };

            var btnSettings = new Button { Text = "Legend Settings...", Height = 30 };
            btnSettings.Click += OnSettingsClick;

            var btnExport = new Button { Text = "Save Image...", Height = 30 };
            btnExport.Click += OnExportClick;

            var btnClose = new Button { Text = "Close", Height = 30 };
            // Closing here returns DialogResult.None; only a successful export closes with Ok.
            btnClose.Click += (s, e) => Close(DialogResult.None);

            var bottomPanel = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                Items = { btnSettings, new StackLayoutItem(null, true), btnExport, btnClose }
            };

            var layout = new DynamicLayout
            {
                DefaultSpacing = new Size(5, 5),
                Padding = new Padding(10)
            };
            layout.Add(vizLayout, null, false);
            layout.Add(sliceLayout, null, false);
            // Only the image row stretches vertically; the toolbars and the bottom panel keep
            // their natural height.
            layout.Add(_imageView, null, true);
            layout.Add(bottomPanel, null, false);

            Content = layout;
        }

        private void OnSettingsClick(object sender, EventArgs e)
        {
            // With no live document there are no stored legend settings to edit, so the button
            // does nothing.
            var doc = RhinoDoc.FromRuntimeSerialNumber(_docSn);
            if (doc == null) return;

            KoalaUtils.SyncUnitSettings(doc);
            
            var data = KoalaDocumentData.Load(doc);
            // Factor from meters to model units, for example 1000 for a model in millimeters.
            double scale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
            string unitName = doc.ModelUnitSystem.ToString();

            // Pass viz mode and live update closure
            var dlg = new KOALAUI.LegendSettingsDialog(data.LegendSettings, scale, unitName, _currentVizMode, () => UpdatePreview(), _currentScale);
            if (dlg.ShowModal(this))
            {
                // Settings persist only when the dialog returns true; the next render then reads
                // them back from the document.
                KoalaDocumentData.Save(doc, data);
                UpdatePreview();
            }
        }

        private void SetVizMode(VisualizationType mode)
        {
            _currentVizMode = mode;
            UpdateVizButtons();
            UpdatePreview();
        }

        private void UpdateVizButtons()
        {
            // The active mode's button is disabled, which serves as the pressed-state indicator.
            _btnThermal.Enabled = _currentVizMode != VisualizationType.Thermal;
            _btnFlux.Enabled = _currentVizMode != VisualizationType.HeatFlux;
            _btnRH.Enabled = _currentVizMode != VisualizationType.RelativeHumidity;
        }

        private void UpdateSliderLimits()
        {
            if (_grid == null) return;
            
            // If nothing is selected (index -1), the maximum stays 0 and only slice 0 is
            // reachable.
            int max = 0;
            if (_viewPlaneDropDown.SelectedIndex == 0) // XY
                max = _grid.Nz - 1;
            else if (_viewPlaneDropDown.SelectedIndex == 1) // XZ
                max = _grid.Ny - 1;
            else if (_viewPlaneDropDown.SelectedIndex == 2) // YZ
                max = _grid.Nx - 1;

            _sliceSlider.MaxValue = max;
            _sliceIndexStepper.MaxValue = max;

            // Any index other than 0 or 1 falls through to the X axis.
            if (_viewPlaneDropDown.SelectedIndex == 0) _axis = Axis.Z;
            else if (_viewPlaneDropDown.SelectedIndex == 1) _axis = Axis.Y;
            else _axis = Axis.X;
        }

        private void UpdatePreview()
        {
            if (_grid == null) return;

            var doc = RhinoDoc.FromRuntimeSerialNumber(_docSn);
            KoalaStoredData data = null;
            // Without a document, rendering uses a fresh default configuration that is never
            // saved.
            LegendConfiguration legendConfig = new LegendConfiguration();
            if (doc != null)
            {
                data = KoalaDocumentData.Load(doc);
                legendConfig = data.LegendSettings;
            }

            try
            {
                // Example: at slice 35 on XY with Nz = 40, switching to XZ with Ny = 10 sets
                // MaxValue to 9, so slice 9 is drawn.
                int maxIdx = _sliceSlider.MaxValue;
                if (_sliceIndex > maxIdx) _sliceIndex = maxIdx;

                var slice = _grid.GetSlice(_axis, _sliceIndex);
                
                double sliceWidth = slice.Width;
                double sliceHeight = slice.Height;
                
                // Calculate dynamic scale to fit image view area. 
                // We reserve space for legend.
                int width = _imageView.Width > 20 ? _imageView.Width - 20 : 800;
                // A 20-pixel margin is kept inside the view; sizes of 20 or less fall back to 800
                // by 600.
                int height = _imageView.Height > 20 ? _imageView.Height - 20 : 600;
                
                int reserveLegendW = 200; // Estimate
                int reserveLegendH = 100; 

                // Example: an 880 by 580 area with a slice of width 10 and height 5 gives scaleX =
                // (880-200)/10 = 68 and scaleY = (580-100)/5 = 96, so the scale is 68.
                float scaleX = (float)((width - reserveLegendW) / sliceWidth);
                float scaleY = (float)((height - reserveLegendH) / sliceHeight);
                float newScale = Math.Min(scaleX, scaleY);
                // The floor of 50 wins over the fit, so a large slice can render bigger than the
                // view.
                newScale = Math.Max(newScale, 50f); // Min size

                // Kept for the legend settings dialog, which receives the latest fitted scale.
                _currentScale = newScale;

                // ResetToDefaults changes legendConfig, which is data.LegendSettings when a
                // document exists, so the Save below stores the reset margins.
                if (_firstRender)
                {
                    _firstRender = false;
                    // Recalculate margins to look beautiful and clear
                    legendConfig.ResetToDefaults(newScale);
                    // Save back so SkiaExporter3D reads the corrected view margins
                    if (doc != null && data != null)
                    {
                        KoalaDocumentData.Save(doc, data);
                    }
                }

                bool isImperial = false;
                if (doc != null) isImperial = KoalaUtils.IsImperial(doc);

                // Global Temp Range for Legend consistency
                double minT = -10, maxT = 20;
                // The callee always assigns out parameters, so the -10 and 20 initial values never
                // reach the exporter; the range is computed from _grid rather than from this
                // slice.
                KoalaPanel.GetTemperatureRangeStatic(_grid, out minT, out maxT);
                
                using (var ms = new MemoryStream())
                {
                    SkiaExporter3D.ExportSliceToStream(
                        slice,
                        ms,
                        ExportFormat.PNG,
                        _currentVizMode,
                        null, // Colormap
                        null, // GlazingU
                        null, // Diff
                        isImperial,
                        minT,
                        maxT,
                        null, // Sigma
                        true, // EnhancedQuality
                        legendConfig,
                        newScale // Dynamic View Scale
                    );

                    // The stream is rewound so the Bitmap reads the PNG that was just written from
                    // its start.
                    ms.Position = 0;
                    // The new image is assigned before the old one is disposed, so the view never
                    // holds a disposed bitmap.
                    var previous = _imageView.Image;
                    _imageView.Image = new Bitmap(ms);
                    previous?.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged to the command line, and the previous image stays on
                // screen.
                RhinoApp.WriteLine("Preview Error: " + ex.Message);
            }
        }

        private void OnExportClick(object sender, EventArgs e)
        {
            var sfd = new SaveFileDialog();
            sfd.Filters.Add(new FileFilter("PNG Image", ".png"));
            sfd.Filters.Add(new FileFilter("PDF Document", ".pdf"));
            sfd.Filters.Add(new FileFilter("SVG Image", ".svg"));

            if (sfd.ShowDialog(this) == DialogResult.Ok)
            {
                try
                {
                    // Only .pdf and .svg are matched; any other extension, including none, exports
                    // PNG.
                    string ext = Path.GetExtension(sfd.FileName).ToLower();
                    ExportFormat format = ExportFormat.PNG;
                    if (ext == ".pdf") format = ExportFormat.PDF;
                    else if (ext == ".svg") format = ExportFormat.SVG;

                    // The exporter receives the path without its extension; the message below
                    // appends the lowercased extension.
                    string baseFileName = Path.Combine(Path.GetDirectoryName(sfd.FileName), Path.GetFileNameWithoutExtension(sfd.FileName));
                    
                    var doc = RhinoDoc.FromRuntimeSerialNumber(_docSn);
                    LegendConfiguration legendConfig = new LegendConfiguration();
                    if (doc != null)
                    {
                        legendConfig = KoalaDocumentData.Load(doc).LegendSettings;
                    }
                    
                    bool isImperial = false;
                    if (doc != null) isImperial = KoalaUtils.IsImperial(doc);

                    // Unlike the preview, this passes null for the value range and view scale, and
                    // rebuilds the slice from the current _axis and _sliceIndex.
                    SkiaExporter3D.ExportSlice(
                        _grid.GetSlice(_axis, _sliceIndex),
                        baseFileName,
                        format,
                        _currentVizMode,
                        null, // Colormap
                        null, // GlazingU
                        null, // Diff
                        isImperial,
                        null, // MinVal
                        null, // MaxVal
                        null, // Sigma
                        true, // Enhanced
                        legendConfig,
                        null // View Scale
                    );

                    MessageBox.Show($"Exported to {baseFileName}{ext}", "Koala Export", MessageBoxType.Information);
                    // The dialog closes only after a successful export; on an error it stays open.
                    Close(DialogResult.Ok);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error exporting: {ex.Message}", "Export Error", MessageBoxType.Error);
                }
            }
        }
    }
}
