/*
 * Main window for editing a layered construction, meshing it, solving its heat flow, vapour
 * diffusion and ISO 13786 dynamic values, and showing or exporting the results. The grid rows in
 * _layers mirror _construction.Layers, with an Exterior boundary row first and an Interior
 * boundary row last, so a layer's construction index is its grid index minus one. Each layer or
 * boundary edit ends in UpdateGeometry, which clears old results, bumps _resultsGeneration and
 * re-meshes into _nodes and _elements. RunSimulation solves a clone on a worker thread and posts
 * results back only if the generation is unchanged. Result views and exports start a run on
 * demand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Eto.Drawing;
using System.Collections.ObjectModel;
using KoalaSolver;
using System.IO;

namespace Koala
{
    /// <summary>
    /// The window keeps two lists in step by hand, the grid rows and the construction's layers. Any
    /// code that adds, removes or moves a layer has to change both in the same order, as AddLayer,
    /// RemoveLayer_Click and the move handlers do.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// The model that the solver, the exporters and the U-value labels read. LoadExample clears
        /// and refills its Layers but keeps the object. OpenConstruction replaces the object with
        /// the loaded one. Its Layers list holds no boundary rows; boundary data sits in its
        /// temperature, resistance and humidity properties.
        /// </summary>
        private Construction _construction;
        /// <summary>
        /// Grid rows. Index 0 is the Exterior boundary, the last index is the Interior boundary,
        /// and the layer rows between them are in the same order as _construction.Layers. AddLayer
        /// and the move handlers rely on this layout for their index arithmetic.
        /// </summary>
        private ObservableCollection<LayerViewModel> _layers;
        
        private GridView _layerGrid;
        private Panel _viewContainer;
        private Button _btnGeometry;
        private Button _btnThermal;
        private Button _btnFlux;
        private Button _simulateBtn;

        private ResizableImageView _geometryView;
        private ResizableImageView _thermalView;
        private ResizableImageView _fluxView;

        /// <summary>
        /// Mesh of the current geometry. UpdateGeometry fills it unsolved. A finished run replaces
        /// it with the solved mesh of its clone. InvalidateSimulationResults sets it to null until
        /// the next mesh.
        /// </summary>
        private List<Node> _nodes;
        private List<KoalaSolver.Element> _elements;
        /// <summary>
        /// Set to true only in the run's UI callback and cleared by InvalidateSimulationResults.
        /// While it is true, _nodes and _elements hold solved values, so SetUnits, the exports and
        /// SwitchView can reuse them without a new run.
        /// </summary>
        private bool _isSimulationRun = false;
        /// <summary>Counts InvalidateSimulationResults calls, so a run can tell its geometry has changed.</summary>
        private int _resultsGeneration;

        private TextBox _nameBox;
        private NumericStepper _targetElementSize;
        private NumericStepper _unitLength;
        private Label _lblMeshSize;
        private Label _lblUnitLength;
        /// <summary>
        /// Set around code that writes to the two steppers. Their ValueChanged handlers then return
        /// at once instead of converting the rounded UI value back, saving settings and re-meshing.
        /// </summary>
        private bool _suppressSettingEvents = false;
        
        // Glaser 2D Features
        private ResizableImageView _glaserView;
        private Button _btnGlaser;
        /// <summary>
        /// Written by the run's UI callback. Here only its HasCondensation flag is read, for the
        /// console warning.
        /// </summary>
        private Glaser2D.GlaserResult _glaserResult;

        // Results controls (right panel)
        private Label _resUValueParallel;
        private Label _resUValueFEM;
        private Label _resHeatCapacity;
        private Label _resTotalThickness;
        private Label _resDecrementFactor;
        private Label _resTimeShift;
        private Label _resAdmittance;

        // Console output
        private TextArea _consoleOutput;
        /// <summary>
        /// Driven from 0 to 100 in fixed steps by RunSimulation: 10 at start, 30 before meshing, 60
        /// before solving, 90 when results land and 100 at the end. A failed run resets it to 0.
        /// </summary>
        private ProgressBar _progressBar;



        /// <summary>
        /// Build order matters. Settings load before the construction reads its last unit length
        /// and mesh size. The grid columns exist before UpdateUnitLabels indexes them. The view
        /// buttons and container exist before SwitchView. InitializeDefaultConstruction comes last
        /// because it writes to _nameBox and _unitLength.
        /// </summary>
        public MainForm()
        {
            Title = "Koala";
            Style = "main";

            // Must run before the construction is created below, since that reads
            // LastUnitLengthMeter and LastMeshSizeMeter from the loaded settings.
            AppSettingsManager.Load();

            // A missing resource stream leaves the default icon. Any exception is only written to
            // the console, which at this point is not yet redirected into the window's text area.
            try
            {
                var assembly = typeof(MainForm).Assembly;
                using (var stream = assembly.GetManifestResourceStream("KOALA.Icon.KLogoWin.png"))
                {
                    if (stream != null)
                    {
                        Icon = new Icon(stream);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to load icon: {ex.Message}");
            }

            // Keeps both split panels usable; the splitter below starts with 660 pixels for the
            // left panel.
            MinimumSize = new Size(1200, 700);

            // The factory runs once while the menu is built, for the entry's name, and again on
            // every click, so each load gets fresh layer objects that no earlier edit touched.
            Command ExCmd(Func<Construction> factory)
            {
                 // The command keeps the factory, not this construction, so the object built here
                 // only supplies the menu text and is then dropped.
                 var constr = factory();
                 return new Command((s,e) => LoadExample(factory())) { MenuText = constr.Name, Shortcut = Keys.None };
            }

            // Menu
            Menu = new MenuBar
            {
                Items =
                {
                    new ButtonMenuItem
                    {
                        // The ampersand marks the following letter as the keyboard access key for
                        // the menu.
                        Text = "&File",
                        Items =
                        {
                            new Command((s,e) => OpenConstruction()) { MenuText = "Open Construction...", Shortcut = Keys.Control | Keys.O },
                            new Command((s,e) => SaveConstruction()) { MenuText = "Save Construction...", Shortcut = Keys.Control | Keys.S },
                            new SeparatorMenuItem(),
                            new ButtonMenuItem
                            {
                                Text = "Examples",
                                Items =
                                {
                                     new ButtonMenuItem 
                                     { 
                                         Text = "Imperial",
                                         Items =
                                         {
                                             ExCmd(() => ConstructionExamples.GetUSFramingWall("2x6", 0.4064, 2)),
                                             ExCmd(() => ConstructionExamples.GetUSFramingWall("2x8", 0.4064, 2)),
                                             ExCmd(() => ConstructionExamples.GetUSFramingWall("2x6", 0.6096, 2)),
                                             ExCmd(() => ConstructionExamples.GetUSFramingWall("2x8", 0.6096, 2)),
                                             new SeparatorMenuItem(),
                                             ExCmd(() => ConstructionExamples.GetCZ6AUnventedRoof(0.4064, 2)),
                                             ExCmd(() => ConstructionExamples.GetCZ6AUnventedRoof(0.6096, 2)),
                                             ExCmd(() => ConstructionExamples.GetCZ6AVentedRoof(0.4064, 2)),
                                             ExCmd(() => ConstructionExamples.GetCZ6AVentedRoof(0.6096, 2))
                                         }
                                     },
                                     new ButtonMenuItem
                                     { 
                                         Text = "Metric",
                                         Items =
                                         {
                                             ExCmd(() => ConstructionExamples.GetMetricTimberFrameWall(0.625, 2)),
                                             ExCmd(() => ConstructionExamples.GetMetricTimberRoof(0.625, 2)),
                                             new SeparatorMenuItem(),
                                             ExCmd(() => ConstructionExamples.GetMetricMasonryWall()),
                                             ExCmd(() => ConstructionExamples.GetMetricConcreteSlabFloor())
                                         }
                                     }
                                }
                            }
                        }
                    },
                    new ButtonMenuItem
                    {
                        Text = "&Settings",
                        Items =
                        {
                            new ButtonMenuItem
                            {
                                Text = "Units",
                                Items =
                                {
                                    new Command((s,e) => SetUnits(UnitSysEnum.Metric)) { MenuText = "Metric (SI)" },
                                    new Command((s,e) => SetUnits(UnitSysEnum.Imperial)) { MenuText = "Imperial (IP)" }
                                }
                            }
                        }
                    },
                    new ButtonMenuItem
                    {
                        Text = "&Help",
                        Items =
                        {
                            new Command((s,e) => ImportLicense()) { MenuText = "License Product" },
                            new Command((s,e) => ShowAbout()) { MenuText = "About..." }

                        }
                    }
                }
            };

            // Initialize Data
            _construction = new Construction { Name = "MyConstruction", UnitLength = AppSettingsManager.Settings.LastUnitLengthMeter, TargetElementSize = AppSettingsManager.Settings.LastMeshSizeMeter };
            // The starting construction takes its unit length and mesh size, both in metres, from
            // the saved settings. InitializeDefaultConstruction at the end of the constructor
            // replaces its layers and unit length but keeps its mesh size.
            _layers = new ObservableCollection<LayerViewModel>();

            // --- Layout ---
            // Left Panel: Construction Layers
            var leftLayout = new DynamicLayout { Padding = 10, Spacing = new Size(10, 10) };
            
            leftLayout.BeginVertical();
            leftLayout.Add(new Label { Text = "Construction Name:", Font = SystemFonts.Bold() });
            _nameBox = new TextBox { Text = _construction.Name };
            // The typed name goes straight into whichever construction object _construction holds
            // at that moment, without re-meshing. When LoadExample or OpenConstruction set the box
            // text, this handler writes the same name back.
            _nameBox.TextChanged += (s, e) => _construction.Name = _nameBox.Text;
            leftLayout.Add(_nameBox);
            
            leftLayout.Add(new Label { Text = "Layers", Font = SystemFonts.Bold() });
            // Bound to the observable collection, so inserts, removes and moves show up by
            // themselves. After a row's properties change, other code resets DataStore to make the
            // grid redraw.
            _layerGrid = new GridView
            {
                DataStore = _layers,
                Height = 300
            };
            // Each TextBoxCell binds to the LayerViewModel property with the given name.
            // UpdateUnitLabels rewrites headers 2 to 7 by position, so the column order here must
            // stay as it is.
            _layerGrid.Columns.Add(new GridColumn { HeaderText = "#", DataCell = new TextBoxCell("Id"), Width = 30 });
            _layerGrid.Columns.Add(new GridColumn { HeaderText = "Material", DataCell = new TextBoxCell("Material"), Expand = true });
            _layerGrid.Columns.Add(new GridColumn { HeaderText = "Thk.", DataCell = new TextBoxCell("Thickness"), Width = 74 });
            _layerGrid.Columns.Add(new GridColumn { HeaderText = "Stud", DataCell = new TextBoxCell("Stud"), Width = 74 });
            _layerGrid.Columns.Add(new GridColumn { HeaderText = "Gap", DataCell = new TextBoxCell("Gap"), Width = 75 });
            _layerGrid.Columns.Add(new GridColumn { HeaderText = "λ", DataCell = new TextBoxCell("Lambda"), Width = 80 });
            _layerGrid.Columns.Add(new GridColumn { HeaderText = "R", DataCell = new TextBoxCell("RValue"), Width = 80 });
            _layerGrid.Columns.Add(new GridColumn { HeaderText = "T", DataCell = new TextBoxCell("Temperature"), Width = 80 });
            _layerGrid.Columns.Add(new GridColumn { HeaderText = "RH (%)", DataCell = new TextBoxCell("Rh"), Width = 60 });
            
            // Boundary rows are drawn in italics to set them apart from layer rows. Only the font
            // style changes; family and size come from the cell's current font or the default
            // font.
            _layerGrid.CellFormatting += (sender, e) => {
                var layer = e.Item as LayerViewModel;
                if (layer != null && layer.IsBoundary) {
                    var font = e.Font ?? SystemFonts.Default();
                    e.Font = new Font(font.Family, font.Size, FontStyle.Italic);
                }
            };

            // Double-clicking opens a boundary dialog or a layer dialog, depending on the row; see
            // LayerGrid_CellDoubleClick.
            _layerGrid.CellDoubleClick += LayerGrid_CellDoubleClick;
            leftLayout.Add(_layerGrid);
            
            // Layer Buttons
            leftLayout.Add(new Panel { Height = 3 });
            // Each add button builds a fixed default layer and hands it to AddLayer, which places
            // it just above the Interior boundary row.
            var addHomogeneousBtn = new Button { Text = "Add Layer" };
            addHomogeneousBtn.Click += AddHomogeneousLayer_Click;
            var addInhomogeneousBtn = new Button { Text = "Add Stud" };
            addInhomogeneousBtn.Click += AddInhomogeneousLayer_Click;
            var addProfileBtn = new Button { Text = "Add Profile" };
            addProfileBtn.Click += AddProfileLayer_Click;
            var removeBtn = new Button { Text = "Remove" };
            removeBtn.Click += RemoveLayer_Click;

            // Moves act on the selected grid row; boundary rows and moves past a boundary are
            // refused inside the handlers.
            var upBtn = new Button { Text = "↑" };
            upBtn.Click += MoveLayerUp_Click;
            var downBtn = new Button { Text = "↓" };
            downBtn.Click += MoveLayerDown_Click;

            var btnLayout = new TableLayout
            {
                Spacing = new Size(5, 5),
                Rows =
                {
                    new TableRow(
                        new TableCell(addHomogeneousBtn, true),
                        new TableCell(addInhomogeneousBtn, true),
                        new TableCell(addProfileBtn, true),
                        new TableCell(removeBtn, true),
                        new TableCell(upBtn, false),
                        new TableCell(downBtn, false)
                    )
                }
            };
            
            leftLayout.Add(btnLayout);
            
            leftLayout.Add(new Label { Text = "Settings", Font = SystemFonts.Bold() });
            
            // Settings
            _targetElementSize = new NumericStepper { MinValue = 0.0001, MaxValue = 100, Increment = 0.001, DecimalPlaces = 3, Value = UnitConverter.ToLengthUI(_construction.TargetElementSize) };
            // The stepper shows UI units, and the value is converted back to metres before it is
            // stored. A change of mesh size saves the value and re-meshes straight away, as the
            // unit length does.
            _targetElementSize.ValueChanged += (s,e) => { 
                if (_suppressSettingEvents) return;
                _construction.TargetElementSize = UnitConverter.FromLengthUI(_targetElementSize.Value);
                AppSettingsManager.Settings.LastMeshSizeMeter = _construction.TargetElementSize;
                AppSettingsManager.Save();
                UpdateGeometry();
            };
            
            // The unit length stepper works like the mesh size stepper: UI units on screen, metres
            // in the construction and settings, and a re-mesh on each change made by the user.
            _unitLength = new NumericStepper { MinValue = 0.001, MaxValue = 3000, Increment = 0.1, DecimalPlaces = 2, Value = UnitConverter.ToLengthUI(_construction.UnitLength) };
            _unitLength.ValueChanged += (s,e) => { 
                if (_suppressSettingEvents) return;
                _construction.UnitLength = UnitConverter.FromLengthUI(_unitLength.Value);
                AppSettingsManager.Settings.LastUnitLengthMeter = _construction.UnitLength;
                AppSettingsManager.Save();
                UpdateGeometry(); // Auto-update geometry when unit length changes
            };
            
            // These texts are rewritten by UpdateUnitLabels whenever the unit system changes.
            _lblMeshSize = new Label { Text = $"Mesh Size ({UnitConverter.LengthUnit}):", VerticalAlignment = VerticalAlignment.Center };
            _lblUnitLength = new Label { Text = $"Unit Length ({UnitConverter.LengthUnit}):", VerticalAlignment = VerticalAlignment.Center };

            var settingsLayout = new TableLayout
            {
                Spacing = new Size(5, 5),
                Rows =
                {
                    new TableRow(new TableCell(_lblMeshSize, false), new TableCell(_targetElementSize, true)),
                    new TableRow(new TableCell(_lblUnitLength, false), new TableCell(_unitLength, true))
                }
            };
            leftLayout.Add(settingsLayout);

            // Console Output
            leftLayout.Add(new Label { Text = "Console", Font = SystemFonts.Bold() }, yscale: false);
            // Read-only sink for all Console output once Console.SetOut points at it below,
            // including messages written from the simulation worker thread.
            _consoleOutput = new TextArea { ReadOnly = true };
            leftLayout.Add(_consoleOutput, yscale: true);

            // Redirect console output
            Console.SetOut(new ConsoleWriter(_consoleOutput));
            
            _progressBar = new ProgressBar { MinValue = 0, MaxValue = 100, Value = 0 };
            leftLayout.Add(_progressBar, yscale: false);

            // Debug Info
            Console.WriteLine("Hardware ID: " + LicenseCheck.GetHardwareID());
            // These lines are written after Console.SetOut, so they appear in the window's console
            // panel.
            Console.WriteLine("License file available: " + LicenseCheck.IsValidLicenseAvailable());
            Console.WriteLine("Status: " + LicenseCheck.GetLicenseStatus());
            
            
            // Its Enabled state doubles as the busy flag. RunSimulation disables it at the start
            // of a run and checks it to refuse a second run.
            _simulateBtn = new Button { Text = "Run Heat Transfer Analysis", Font = SystemFonts.Bold(), Height = 30 };
            _simulateBtn.Click += Simulate_Click;
            leftLayout.Add(_simulateBtn, yscale: false);

            leftLayout.EndVertical();

            // Right Panel: View & Results
            var rightLayout = new DynamicLayout { Padding = 10, Spacing = new Size(10, 10) };
            // The right side holds the view buttons, the swapped view area, the result labels and
            // the export buttons, top to bottom.
            rightLayout.BeginVertical();

            // Create Views
            _geometryView = new ResizableImageView { BackgroundColor = Colors.White };
            // Each of the four views keeps its own image; SwitchView only swaps which one sits in
            // _viewContainer. InvalidateSimulationResults clears all but the geometry image.
            _thermalView = new ResizableImageView { BackgroundColor = Colors.White };
            _fluxView = new ResizableImageView { BackgroundColor = Colors.White };
            _glaserView = new ResizableImageView { BackgroundColor = Colors.White };

            _btnGeometry = new Button { Text = "Geometry" };
            _btnThermal = new Button { Text = "Thermal Gradient" };
            _btnFlux = new Button { Text = "Heat Flux" };
            _btnGlaser = new Button { Text = "Vapor Diff." };

            // The strings must match the names compared inside SwitchView exactly. Any result view
            // starts a run there if none has finished.
            _btnGeometry.Click += (s, e) => SwitchView("Geometry");
            _btnThermal.Click += (s, e) => SwitchView("Thermal");
            _btnFlux.Click += (s, e) => SwitchView("Flux");
            _btnGlaser.Click += (s, e) => SwitchView("Vapor");

            var viewButtonsLayout = new DynamicLayout { Spacing = new Size(5, 5), Padding = new Padding(0, 0, 0, 2) };
            viewButtonsLayout.BeginHorizontal();
            viewButtonsLayout.Add(_btnGeometry, true);
            viewButtonsLayout.Add(_btnThermal, true);
            viewButtonsLayout.Add(_btnFlux, true);
            viewButtonsLayout.Add(_btnGlaser, true);
            viewButtonsLayout.EndHorizontal();
            rightLayout.Add(viewButtonsLayout, yscale: false);

            // Host panel whose Content is set to one of the four image views by SwitchView.
            _viewContainer = new Panel { BackgroundColor = Colors.White };
            rightLayout.Add(_viewContainer, yscale: true);

            // Default view
            SwitchView("Geometry");

            // Assembly Data Grid
            _resUValueParallel = new Label { Text = "-", TextAlignment = TextAlignment.Right };
            // All result labels start at "-". InvalidateSimulationResults puts "-" back on the
            // simulated ones. UpdateAssemblyLabels rewrites the estimated U-value and the
            // thickness after each mesh.
            _resUValueFEM = new Label { Text = "-", TextAlignment = TextAlignment.Right };
            _resHeatCapacity = new Label { Text = "-", TextAlignment = TextAlignment.Right };
            _resTotalThickness = new Label { Text = "-", TextAlignment = TextAlignment.Right };
            _resDecrementFactor = new Label { Text = "-", TextAlignment = TextAlignment.Right };
            _resTimeShift = new Label { Text = "-", TextAlignment = TextAlignment.Right };
            _resAdmittance = new Label { Text = "-", TextAlignment = TextAlignment.Right };

            var gridLayout = new TableLayout
            {
                Spacing = new Size(10, 5),
                Rows =
                {
                    new TableRow(
                        new TableCell(new TableLayout
                        {
                            Spacing = new Size(5, 5),
                            Rows =
                            {
                                new TableRow(new Label { Text = "Est. U-Value:" }, _resUValueParallel),
                                new TableRow(new Label { Text = "Sim. U-Value:" }, _resUValueFEM),
                                new TableRow(new Label { Text = "Time Shift:" }, _resTimeShift)
                            }
                        }, true),
                        new TableCell(new TableLayout
                        {
                            Spacing = new Size(5, 5),
                            Rows =
                            {
                                new TableRow(new Label { Text = "Int. Heat Capacity:" }, _resHeatCapacity),
                                new TableRow(new Label { Text = "Decrement Factor:" }, _resDecrementFactor),
                                new TableRow(new Label { Text = "Int. Admittance:" }, _resAdmittance)
                            }
                        }, true)
                    )
                }
            };

            var assemblyDataLayout = new DynamicLayout
            {
                Padding = 10,
                Spacing = new Size(5, 5)
            };
            assemblyDataLayout.Add(new TableLayout
            {
                Rows =
                {
                    new TableRow(
                        new TableCell(new Label { Text = "Assembly Data:", Font = SystemFonts.Bold(), VerticalAlignment = VerticalAlignment.Center }, true),
                        new TableCell(_resTotalThickness, false)
                    )
                }
            });
            assemblyDataLayout.Add(gridLayout);

            var assemblyDataPanel = new Panel 
            { 
                Content = assemblyDataLayout,
                BackgroundColor = Colors.White
            };
            rightLayout.Add(assemblyDataPanel, yscale: false);

            // All three exports need solved results, and each starts a run first if none has
            // finished.
            var exportCsvBtn = new Button { Text = "Export CSV Report", Height = 30, Font = SystemFonts.Bold() };
            exportCsvBtn.Click += ExportCsv_Click;
            var exportIdfBtn = new Button { Text = "Export IDF", Height = 30, Font = SystemFonts.Bold() };
            exportIdfBtn.Click += ExportIdf_Click;
            var exportFigureBtn = new Button { Text = "Export Figure", Font = SystemFonts.Bold(), Height = 30 };
            exportFigureBtn.Click += ExportFigure_Click;

            var exportLayout = new TableLayout
            {
                Spacing = new Size(5, 5),
                Rows =
                {
                    new TableRow(
                        new TableCell(exportCsvBtn, true),
                        new TableCell(exportIdfBtn, true),
                        new TableCell(exportFigureBtn, true)
                    )
                }
            };
            rightLayout.Add(exportLayout, yscale: false);

            rightLayout.EndVertical();

            // Splitter
            Content = new Splitter
            {
                Panel1 = leftLayout,
                Panel2 = new Panel { BackgroundColor = Colors.White, Content = rightLayout, Style = "light-mode-section" },
                Position = 660,
                FixedPanel = SplitterFixedPanel.None
            };

            // Default initialization
            InitializeDefaultConstruction();
            // Runs last, so headers and setting labels show the unit system that is active at
            // start-up.
            UpdateUnitLabels();
        }

        /// <summary>
        /// Switches the unit system and reformats everything on screen. Stored values stay in
        /// metres. The result images are rendered again from the current mesh when a solved run
        /// exists; otherwise the geometry is re-meshed.
        /// </summary>
        private void SetUnits(UnitSysEnum sysEnum) {
            UnitSettings.SetSystem(sysEnum);
            UpdateUnitLabels();
            
            // The steppers are refreshed with events suppressed. Otherwise the rounded UI values
            // would be converted back and overwrite the stored metres, and both would also
            // re-mesh.
            _suppressSettingEvents = true;
            try 
            {
                _targetElementSize.Value = UnitConverter.ToLengthUI(_construction.TargetElementSize);
                _unitLength.Value = UnitConverter.ToLengthUI(_construction.UnitLength);
            }
            finally 
            {
                _suppressSettingEvents = false;
            }
            
            // Each row recomputes its display values from its layer or boundary data in the new
            // units. The DataStore reset afterwards makes the grid redraw rows whose objects did
            // not change.
            foreach (var layer in _layers)
            {
                layer.UpdateFromLayer();
            }
            _layerGrid.DataStore = null;
            _layerGrid.DataStore = _layers;

            // With a solved mesh, only the images are drawn again, with the new imperial flag, and
            // the labels are recomputed; there is no new solve. Layer and boundary edits clear
            // _isSimulationRun, so the mesh still fits the layers.
            if (_isSimulationRun && _nodes != null && _elements != null)
            {
                var (imgGeo, imgTherm, imgFlux, imgGlaser) = RenderResultImages(_construction, _nodes, _elements);
                _geometryView.Image = ToEtoImage(imgGeo);
                _thermalView.Image = ToEtoImage(imgTherm);
                _fluxView.Image = ToEtoImage(imgFlux);
                _glaserView.Image = ToEtoImage(imgGlaser);
                
                // Recomputes the FEM U-value and the ISO 13786 labels from the current
                // construction, so they are formatted in the new units.
                UpdateAssemblyLabels();
                UpdateSimulationResultLabels();
            }
            else
            {
                // Without a finished run, a re-mesh also redraws the geometry image with the new
                // unit labels. It clears results first, as every UpdateGeometry call does.
                UpdateGeometry();
            }
        }
        
        /// <summary>
        /// Renders the same mesh four times, once per visualization type: Viridis for geometry and
        /// temperature, Magma for heat flux and the Humidity colormap for relative humidity. It is
        /// called on the worker thread by RunSimulation and on the UI thread by SetUnits. The
        /// caller owns the returned Skia images, which ToEtoImage disposes.
        /// </summary>
        private (SkiaSharp.SKImage Geo, SkiaSharp.SKImage Therm, SkiaSharp.SKImage Flux, SkiaSharp.SKImage Glaser) RenderResultImages(Construction construction, System.Collections.Generic.List<KoalaSolver.Node> nodes, System.Collections.Generic.List<KoalaSolver.Element> elements)
        {
            bool isImperial = UnitSettings.CurrentSysEnum == UnitSysEnum.Imperial;
            return (
                KoalaSolver.SkiaExporter.ExportToImage(construction, nodes, elements, VisualizationType.Geometry, Colormap.Viridis, null, null, true, isImperial),
                KoalaSolver.SkiaExporter.ExportToImage(construction, nodes, elements, VisualizationType.Temperature, Colormap.Viridis, null, null, true, isImperial),
                KoalaSolver.SkiaExporter.ExportToImage(construction, nodes, elements, VisualizationType.HeatFlux, Colormap.Magma, null, null, true, isImperial),
                KoalaSolver.SkiaExporter.ExportToImage(construction, nodes, elements, VisualizationType.Humidity, Colormap.Humidity, null, null, true, isImperial)
            );
        }

        /// <summary>
        /// Adds the current unit to the headers of the Thk. to T columns. The #, Material and RH
        /// columns keep their fixed headers.
        /// </summary>
        private void UpdateUnitLabels()
        {
            string lenUnit = UnitConverter.LengthUnit;
            string tempUnit = UnitConverter.TemperatureUnit;
            
            // Update Column Headers
            // Columns: 0:#, 1:Mat, 2:Thk, 3:Stud, 4:Gap, 5:Lam, 6:R, 7:Temp, 8:Rh
            _layerGrid.Columns[2].HeaderText = $"Thk. ({lenUnit})";
            _layerGrid.Columns[3].HeaderText = $"Stud ({lenUnit})";
            _layerGrid.Columns[4].HeaderText = $"Gap ({lenUnit})";
            _layerGrid.Columns[5].HeaderText = $"λ ({UnitConverter.ConductivityUnit})";
            _layerGrid.Columns[6].HeaderText = $"R ({UnitConverter.RValueUnit})";
            _layerGrid.Columns[7].HeaderText = $"T ({tempUnit})";

            // Update main panel labels
            if (_lblMeshSize != null) _lblMeshSize.Text = $"Mesh Size ({lenUnit}):";
            if (_lblUnitLength != null) _lblUnitLength.Text = $"Unit Length ({lenUnit}):";
        }

        /// <summary>
        /// Fills the FEM U-value and the ISO 13786 labels from _nodes and the live construction. It
        /// returns at once while there is no mesh.
        /// </summary>
        private void UpdateSimulationResultLabels()
        {
            if (_nodes == null) return;

            // FEM U-Value
            double uFem = Solver.CalculateFemUValue(_construction, _nodes);
            // The FEM U-value is worked out from the nodes' solved values, so this is only
            // meaningful after a run. SetUnits calls this method only when _isSimulationRun is
            // true.
            _resUValueFEM.Text = UnitConverter.FormatUValue(uFem, "F3");

            // ISO 13786
            try
            {
                // The 24.0 is the same period the run passes. A failing calculation is swallowed
                // by the empty catch and leaves the labels as they were.
                var isoResult = Iso13786Calculator.Calculate(_construction, _construction.Rsi, _construction.Rse, 24.0);
                _resDecrementFactor.Text = $"{isoResult.DecrementFactor:F3}";
                _resTimeShift.Text = $"{isoResult.TimeShiftPeriodic:F2} h";
                _resAdmittance.Text = UnitConverter.FormatAdmittance(isoResult.InternalAdmittance, "F3");
                // Divided by 1000 before formatting, as in RunSimulation, so both paths show the
                // same figure.
                _resHeatCapacity.Text = UnitConverter.FormatHeatCapacity(isoResult.InternalHeatCapacity / 1000.0, "F3");
            }
            catch {}
        }

        /// <summary>
        /// Drops all simulation output so that nothing from an older geometry stays on screen. It
        /// switches to Geometry first, which never starts a run. Bumping _resultsGeneration is what
        /// stops a running simulation from posting its results. For example, a run starts while the
        /// counter is 5 and the user then adds a layer, making it 6; each callback of that run
        /// compares 5 with 6 and returns.
        /// </summary>
        private void InvalidateSimulationResults()
        {
            SwitchView("Geometry");

            // The geometry image is kept, since UpdateGeometry redraws it right after this call.
            _thermalView.Image = null;
            _fluxView.Image = null;
            _glaserView.Image = null;

            // The estimated U-value and the thickness are left alone; they come from the
            // construction itself, and UpdateAssemblyLabels rewrites them after meshing.
            _resUValueFEM.Text = "-";
            _resHeatCapacity.Text = "-";
            _resDecrementFactor.Text = "-";
            _resTimeShift.Text = "-";
            _resAdmittance.Text = "-";

            _nodes = null;
            _elements = null;
            _isSimulationRun = false;
            _resultsGeneration++;
        }

        private void InitializeDefaultConstruction()
        {
            // The default is loaded like a menu example, so it gets the same fixed boundary rows
            // and a first mesh.
            LoadExample(ConstructionExamples.GetDefaultConstruction());
        }

        /// <summary>
        /// Replaces the current layers with those of the example, keeping the current construction
        /// object, boundary humidities and mesh size. The boundary rows get fixed temperatures of
        /// -10 and 20 and surface resistances of 0.04 and 0.13, which the construction takes too.
        /// </summary>
        private void LoadExample(Construction exampleConstruction)
        {
             // Both lists are emptied together so the grid-to-construction index mapping starts
             // fresh.
             _construction.Layers.Clear();
             _layers.Clear();
             
             // Add Default Boundaries
             var defaultExt = new LayerViewModel 
             { 
                 IsBoundary = true, 
                 BoundaryType = "Exterior", 
                 BoundaryTemperature = -10.0, 
                 BoundaryResistance = 0.04,
                 BoundaryRh = _construction.OutdoorRelativeHumidity
             };
             // The Exterior row goes in first. The example's layers are inserted before the last
             // row, so they land between the two boundaries.
             defaultExt.UpdateFromLayer();
             _layers.Add(defaultExt);

             var defaultInt = new LayerViewModel 
             { 
                 IsBoundary = true, 
                 BoundaryType = "Interior", 
                 BoundaryTemperature = 20.0, 
                 BoundaryResistance = 0.13,
                 BoundaryRh = _construction.IndoorRelativeHumidity
             };
             // The Interior row must be last before any AddLayer call, because AddLayer inserts at
             // Count - 1.
             defaultInt.UpdateFromLayer();
             _layers.Add(defaultInt);
             // The construction takes the fixed boundary values shown in the rows. Its humidities
             // are untouched, because the rows copied them from the construction.
             _construction.OutdoorTemperature = defaultExt.BoundaryTemperature;
             _construction.Rse = defaultExt.BoundaryResistance;
             _construction.IndoorTemperature = defaultInt.BoundaryTemperature;
             _construction.Rsi = defaultInt.BoundaryResistance;
             
             // Each layer goes through AddLayer, which also renumbers and re-meshes. An example
             // with n layers therefore meshes n times here and once more at the end. The temporary
             // row model only supplies the material name for the description.
             foreach (var layer in exampleConstruction.Layers)
             {
                 var layerVm = new LayerViewModel { Layer = layer };
                 layerVm.UpdateFromLayer();
                 // The arms are tested in order, so a ProfileStudLayer gets the profile wording
                 // and any layer that is neither homogeneous nor profile gets the stud wording.
                 string desc = layer switch {
                     HomogeneousLayer => $"{layerVm.Material} Layer",
                     ProfileStudLayer p => $"{p.ProfileType}-Profile {p.SecondaryMaterial.Name} Layer",
                     _ => $"{layerVm.Material} Stud Layer"
                 };
                 AddLayer(layer, desc);
             }
             
             // Only the unit length and the name are taken from the example; the current mesh size
             // stays. The unit length is also saved as the last used value.
             _construction.UnitLength = exampleConstruction.UnitLength;
             AppSettingsManager.Settings.LastUnitLengthMeter = _construction.UnitLength;
             AppSettingsManager.Save();
             // The stepper is updated with its handler silenced, because UpdateGeometry below
             // already re-meshes once.
             _suppressSettingEvents = true;
             try { _unitLength.Value = UnitConverter.ToLengthUI(_construction.UnitLength); } finally { _suppressSettingEvents = false; }
             _construction.Name = exampleConstruction.Name;
             _nameBox.Text = _construction.Name;
             // AddLayer already renumbered, but the final mesh must use the example's unit length,
             // which was set after the layers.
             RenumberLayers();
             UpdateGeometry();
        }

        /// <summary>
        /// Clears old results, meshes the construction into _nodes and _elements, redraws the
        /// geometry image and updates the estimated U-value and thickness. A meshing error is only
        /// printed to the console, so the user can keep editing. The geometry view then keeps its
        /// last image.
        /// </summary>
        private void UpdateGeometry()
        {
            try 
            {
                // Invalidation comes first, so even a failed mesh leaves no result views or labels
                // from the old geometry.
                InvalidateSimulationResults();
                
                Solver.Discretize(_construction, out _nodes, out _elements);
                
                // Initial render (Geometry only)
                bool isImperial = UnitSettings.CurrentSysEnum == UnitSysEnum.Imperial;
                // Only the geometry is drawn here; the temperature, flux and humidity images need
                // a run.
                var geoImg = KoalaSolver.SkiaExporter.ExportToImage(_construction, _nodes, _elements, VisualizationType.Geometry, Colormap.Viridis, null, null, true, isImperial);
                _geometryView.Image = ToEtoImage(geoImg);
                
                UpdateAssemblyLabels();
            }
            catch (Exception ex)
            {
                // Ignore meshing errors during editing
                Console.WriteLine("Geometry Update Failed: " + ex.ToString());
            }
        }
        
        private void UpdateAssemblyLabels()
        {
             // Calculate U-Value
             double u = _construction.CalculateUValue();
             // This estimate comes from the construction's own calculation, not from the mesh, so
             // it is shown as soon as the layers change.
             _resUValueParallel.Text = UnitConverter.FormatUValue(u, "F3");
             
             // Calculate Total Thickness
             double thick = _construction.Layers.Sum(l => l.Thickness);
             // Boundaries are not in Layers, so only real layers count. An empty construction
             // shows a thickness of 0.
             _resTotalThickness.Text = $"Thickness: {UnitConverter.FormatLength(thick, "F1")}";
        }

        /// <summary>
        /// Appends the layer to the construction and inserts its row just above the Interior row,
        /// keeping both lists in the same order. For example, with grid [Ext, A, B, Int] and
        /// construction [A, B], adding C gives construction [A, B, C] and an insert at index 3,
        /// giving [Ext, A, B, C, Int]. It then renumbers and re-meshes.
        /// </summary>
        private void AddLayer(Layer layer, string desc)
        {
            _construction.Layers.Add(layer);
            // Insert before the last item (Interior Boundary)
            var vm = new LayerViewModel 
            {
                Id = _layers.Count, // Will be renumbered
                Description = desc,
                Layer = layer
            };
            vm.UpdateFromLayer();
            
            // With the boundary rows in place, Count is at least 2, so the insert path is taken.
            // The Add branch only runs on an empty grid.
            if (_layers.Count > 0)
                _layers.Insert(_layers.Count - 1, vm);
            else 
                _layers.Add(vm); // Should not happen if we setup boundaries
            
            // The Id set above is temporary; renumbering gives the real one.
            RenumberLayers();
            UpdateGeometry();
        }
        
        /// <summary>
        /// Numbers layer rows 1, 2, 3 in grid order and gives boundary rows 0. For example, [Ext,
        /// A, B, Int] gets 0, 1, 2, 0.
        /// </summary>
        private void RenumberLayers()
        {
            int i = 1;
            foreach (var l in _layers)
            {
                if (!l.IsBoundary)
                {
                    l.Id = i++;
                }
                else 
                {
                    l.Id = 0;
                }
            }
        }

        /// <summary>
        /// Boundary rows open the boundary dialog and copy its values into the matching
        /// construction fields. Layer rows open the layer editor, whose result may be a new layer
        /// object that replaces the old one at the same construction index. Any exception in either
        /// path is shown in an error box instead of escaping the event.
        /// </summary>
        private void LayerGrid_CellDoubleClick(object sender, GridCellMouseEventArgs e)
        {
            try 
            {
                if (e.Item is LayerViewModel vm)
                {
                    if (vm.IsBoundary)
                    {
                         var dialog = new BoundarySelectionDialog();
                         // A null result means the dialog was closed without a choice, and nothing
                         // changes.
                         var bc = dialog.ShowModal(this);
                         
                         if (bc != null)
                         {
                             vm.BoundaryTemperature = bc.Temperature;
                             vm.BoundaryResistance = bc.SurfaceResistance;
                             vm.BoundaryRh = bc.RelativeHumidity;

                             // The row's BoundaryType string decides which side of the
                             // construction receives the values; a row with any other type only
                             // updates its own display.
                             if (vm.BoundaryType == "Exterior")
                             {
                                 _construction.OutdoorTemperature = vm.BoundaryTemperature;
                                 _construction.Rse = vm.BoundaryResistance;
                                 _construction.OutdoorRelativeHumidity = vm.BoundaryRh;
                             }
                             else if (vm.BoundaryType == "Interior")
                             {
                                 _construction.IndoorTemperature = vm.BoundaryTemperature;
                                 _construction.Rsi = vm.BoundaryResistance;
                                 _construction.IndoorRelativeHumidity = vm.BoundaryRh;
                             }
                             
                             vm.UpdateFromLayer();
                             _layerGrid.Invalidate();
                             // Force refresh of grid
                             _layerGrid.DataStore = null; 
                             _layerGrid.DataStore = _layers; 
                             UpdateGeometry(); 
                         }
                    }
                    else
                    {
                        var dialog = new EditLayerDialog(vm.Layer);
                        if (dialog.ShowModal(this) == DialogResult.Ok)
                        {
                            // Update construction layer
                            if (dialog.ResultLayer != vm.Layer)
                            {
                                // The old layer is found by reference. If it is no longer in the
                                // construction (index -1), the row keeps its old layer and only
                                // its display is refreshed.
                                int idx = _construction.Layers.IndexOf(vm.Layer);
                                if (idx >= 0)
                                {
                                    _construction.Layers[idx] = dialog.ResultLayer;
                                    vm.Layer = dialog.ResultLayer; // Update VM reference
                                }
                            }
                            
                            vm.UpdateFromLayer();
                            
                            // Same description rules as in LoadExample, rebuilt because the edit
                            // may have changed the layer type or materials.
                            vm.Description = vm.Layer switch {
                                HomogeneousLayer => $"{vm.Material} Layer",
                                ProfileStudLayer p => $"{p.ProfileType}-Profile {p.SecondaryMaterial.Name} Layer",
                                _ => $"{vm.Material} Stud Layer"
                            };
                            
                            _layerGrid.Invalidate();
                            _layerGrid.DataStore = null; // Force refresh
                            _layerGrid.DataStore = _layers;
                            // Any accepted edit re-meshes and clears results, even when the dialog
                            // returned the layer unchanged.
                            UpdateGeometry();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error editing layer: " + ex.Message, "Application Error", MessageBoxType.Error);
            }
        }

        private void AddHomogeneousLayer_Click(object sender, EventArgs e)
        {
            // Default: 100mm Brick
            var newLayer = new HomogeneousLayer(0.1, Material.Brick);
            // The description text is fixed and does not follow the unit system or later edits to
            // the thickness.
            AddLayer(newLayer, "Brick Layer (100mm)");
        }

        private void AddInhomogeneousLayer_Click(object sender, EventArgs e)
        {
            // Default: 140mm Timber Frame (50mm studs @ 600mm)
            var newLayer = new InhomogeneousLayer(0.14, Material.Insulation, Material.Timber, 0.05, 0.6, 0.0);
            AddLayer(newLayer, "Timber Stud Layer (140mm)");
        }

        private void AddProfileLayer_Click(object sender, EventArgs e)
        {
             // Default: 140mm Steel Profile
             var newLayer = new ProfileStudLayer(0.14, Material.MineralWool, Material.Steel, Material.MineralWool, StudProfileType.C, 0.14, 0.46, 0.010, 0.008, 0.0);
             // Like the other add buttons, this always adds the same preset; the user changes it
             // afterwards by double-clicking the row.
             AddLayer(newLayer, "C-Profile Steel Layer (140mm)");
        }

        private void RemoveLayer_Click(object sender, EventArgs e)
        {
            // With no selection nothing happens. Boundary rows are refused with a warning, so the
            // two-boundary layout of the grid stays intact.
            var selected = _layerGrid.SelectedItem as LayerViewModel;
            if (selected != null)
            {
                if (selected.IsBoundary)
                {
                    MessageBox.Show("Cannot remove boundary layers.", "Warning", MessageBoxType.Warning);
                    return;
                }
            
                // Removal is by reference in both lists, so the index mapping between them holds
                // without any arithmetic.
                _construction.Layers.Remove(selected.Layer);
                _layers.Remove(selected);
                RenumberLayers();
                UpdateGeometry();
            }
        }

        /// <summary>
        /// Moves the selected layer one place up in both lists. Index 0 is the Exterior row, so
        /// only rows from index 2 up may move. Grid index i matches construction index i - 1. For
        /// example, in [Ext, A, B, C, Int] C sits at grid index 3. It moves to 2, and in the
        /// construction [A, B, C] the item at 2 is removed and inserted at 1, giving [A, C, B].
        /// </summary>
        private void MoveLayerUp_Click(object sender, EventArgs e) 
        {
             var selected = _layerGrid.SelectedItem as LayerViewModel;
             if (selected != null && !selected.IsBoundary)
             {
                 int idx = _layers.IndexOf(selected);
                 // idx 0 is Ext, so min idx for move is 1
                 if (idx > 1)
                 {
                     _layers.Move(idx, idx - 1);
                     // Re-order construction layers
                     // Construction layers list doesn't have boundaries
                     int constIdx = idx - 1;
                     // constIdx is the selected layer's position in the construction before the
                     // move.
                     var item = _construction.Layers[constIdx];
                     _construction.Layers.RemoveAt(constIdx);
                     _construction.Layers.Insert(constIdx - 1, item);
                     RenumberLayers();
                     UpdateGeometry();
                     _layerGrid.Focus();
                 }
             }
        }

        /// <summary>
        /// Moves the selected layer one place down in both lists. The last row is Interior, so only
        /// rows below index Count - 2 may move. For example, in [Ext, A, B, C, Int] (Count 5) rows
        /// 1 and 2 may move. A at grid index 1 has construction index 0; removing it leaves [B, C],
        /// and inserting at 1 gives [B, A, C].
        /// </summary>
        private void MoveLayerDown_Click(object sender, EventArgs e) 
        {
             var selected = _layerGrid.SelectedItem as LayerViewModel;
             if (selected != null && !selected.IsBoundary)
             {
                 int idx = _layers.IndexOf(selected);
                 // idx last is Int, so max idx for move is Count - 2
                 if (idx < _layers.Count - 2)
                 {
                     _layers.Move(idx, idx + 1);
                     // Re-order construction layers
                     int constIdx = idx - 1;
                     // After RemoveAt, inserting at constIdx + 1 puts the item after the one that
                     // followed it.
                     var item = _construction.Layers[constIdx];
                     _construction.Layers.RemoveAt(constIdx);
                     _construction.Layers.Insert(constIdx + 1, item);
                     RenumberLayers();
                     UpdateGeometry();
                     _layerGrid.Focus();
                 }
             }
        }

        /// <summary>
        /// Event wrapper around RunSimulation. RunSimulation catches its own errors, so none reach
        /// this async void handler.
        /// </summary>
        private async void Simulate_Click(object sender, EventArgs e)
        {
            await RunSimulation();
        }

        /// <summary>
        /// Checks the licence, refuses to start while another run is in progress, records the run,
        /// then meshes, solves, runs the Glaser analysis and renders images on a worker thread.
        /// Results are posted back to the UI thread through AsyncInvoke. Each callback checks the
        /// generation taken at the start, so the results of a run whose geometry was edited in the
        /// meantime are dropped. Callers test _isSimulationRun afterwards to see whether results
        /// exist.
        /// </summary>
        private async System.Threading.Tasks.Task RunSimulation()
        {
            // Without a licence only the dialog is shown. This return happens before the button is
            // disabled, so the finally block further down does not apply.
            if (!LicenseCheck.IsValidLicenseAvailable())
            {
                var dialog = new LicenseDialog();
                dialog.ShowModal(this);
                return;
            }
            // A run asked for by a view or export button while one is in progress does nothing.
            if (_simulateBtn != null && !_simulateBtn.Enabled) return;

            // Any platform other than Win32NT is reported as "mac".
            string osName = Environment.OSVersion.Platform == PlatformID.Win32NT ? "win" : "mac";
            string appEnv = "standalone";
            string version = "unknown";
            // An assembly without a version, or a failed lookup, falls back to "unknown".
            try { version = this.GetType().Assembly.GetName().Version?.ToString() ?? "unknown"; } catch { }
            Analytics.TrackSimulation($"run_simulation_standalone_{osName}", appEnv, appEnv, version);

            // From here until the finally block re-enables it, the disabled button makes any
            // further RunSimulation call return early.
            if (_simulateBtn != null) _simulateBtn.Enabled = false;
            // The worker solves a copy, so layer edits on the UI thread cannot reach it; an edit
            // invalidates the results, and this run's results are then dropped.
            var construction = _construction.Clone();
            // Snapshot compared in every UI callback below. InvalidateSimulationResults increments
            // the field on each edit.
            int generation = _resultsGeneration;

            try
            {
                // The two writes happen on the UI thread before the worker starts. Later steps go
                // through AsyncInvoke.
                _progressBar.Value = 0;
                _progressBar.Value = 10;

                Console.WriteLine($"Starting simulation...");

                // All work inside runs off the UI thread. Controls and the result fields are only
                // touched inside AsyncInvoke callbacks, and the solver works on the clone and
                // local variables.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    Application.Instance.AsyncInvoke(() => { _progressBar.Value = 30; });
                    // 1. Mesh
                    Console.WriteLine("Discretizing domain...");
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    // The mesh goes into local variables, not the fields, so _nodes and _elements
                    // stay as they are until the callback accepts the result.
                    Solver.Discretize(construction, out var nodes, out var elements);
                    sw.Stop();
                    Console.WriteLine($"Discretization: {sw.ElapsedMilliseconds} ms");
                    Console.WriteLine($"Generated {nodes.Count} nodes and {elements.Count} elements.");

                    Application.Instance.AsyncInvoke(() => { _progressBar.Value = 60; });
                    // 2. Solve
                    Console.WriteLine("Solving thermal field...");
                    sw.Restart();
                    // Solving fills the node values that the FEM U-value, the Glaser analysis and
                    // the images below read, so it has to come first.
                    Solver.Solve(construction, nodes, elements);
                    sw.Stop();
                    Console.WriteLine($"Heat Transfer: {sw.ElapsedMilliseconds} ms");
                    
                    // 3. Calculate FEM U-Value
                    double uValueFEM = Solver.CalculateFemUValue(construction, nodes);
                    
                    // 4. Glaser 2D Analysis
                    Console.WriteLine("Running Glaser 2D Analysis...");
                    // The node temperatures are taken in node order; the Glaser result is read
                    // back by the same index.
                    var temps = nodes.Select(n => n.Temperature).ToArray();
                    sw.Restart();
                    var glaserRes = Glaser2D.Calculate(construction, nodes, elements, temps);
                    sw.Stop();
                    Console.WriteLine($"Glaser Analysis: {sw.ElapsedMilliseconds} ms");

                    // Update Nodes with Rh for visualization
                    for (int i = 0; i < nodes.Count; i++)
                    {
                        // RelativeHumidity is taken to hold one value per node, in node order. The
                        // humidity is written into the nodes before rendering so the Humidity
                        // image can draw it.
                        nodes[i].Rh = glaserRes.RelativeHumidity[i];
                    }

                    // 5. Visualization
                    Console.WriteLine("Generating visualizations...");
                    // The images are rendered on the worker; only the conversion to Eto bitmaps
                    // happens on the UI thread.
                    var (imgGeo, imgTherm, imgFlux, imgGlaser) = RenderResultImages(construction, nodes, elements);

                    Application.Instance.AsyncInvoke(() => {
                        // A stale run returns here, leaving the fields and views as the edit left
                        // them. Its Skia images are then never converted or disposed by
                        // ToEtoImage.
                        if (generation != _resultsGeneration) return;
                        _nodes = nodes;
                        _elements = elements;
                        _glaserResult = glaserRes;
                        // Only makes the grid redraw; the element list is not read there.
                        UpdateLayerTemperatures(_elements);
                        _geometryView.Image = ToEtoImage(imgGeo);
                        _thermalView.Image = ToEtoImage(imgTherm);
                        _fluxView.Image = ToEtoImage(imgFlux);
                        _glaserView.Image = ToEtoImage(imgGlaser);
                        _resUValueFEM.Text = UnitConverter.FormatUValue(uValueFEM, "F3");
                        _progressBar.Value = 90;
                        // This is the only place _isSimulationRun becomes true, after the fields
                        // and views hold this run's results.
                        _isSimulationRun = true;

                        if (_glaserResult.HasCondensation)
                        {
                            Console.WriteLine("Condensation Risk Detected! Some regions have RH >= 100%.");
                        }
                    });
                    
                    // 6. ISO 13786 Dynamic Properties
                    try
                    {
                        // The dynamic calculation has its own try block, so a failure here only
                        // prints a warning and keeps the steady-state results already posted.
                        sw.Restart();
                        // Uses the clone's surface resistances and a period of 24.0, the same
                        // arguments as UpdateSimulationResultLabels.
                        var isoResult = Iso13786Calculator.Calculate(construction, construction.Rsi, construction.Rse, 24.0);
                        sw.Stop();
                        Console.WriteLine($"Dynamic Properties (ISO 13786): {sw.ElapsedMilliseconds} ms");
                        
                        Application.Instance.AsyncInvoke(() => {
                            // Checked again, because an edit can happen between the main callback
                            // and this one.
                            if (generation != _resultsGeneration) return;
                            _resDecrementFactor.Text = $"{isoResult.DecrementFactor:F3}";
                            _resTimeShift.Text = $"{isoResult.TimeShiftPeriodic:F2} h";
                            _resAdmittance.Text = UnitConverter.FormatAdmittance(isoResult.InternalAdmittance, "F3");
                            // The same division by 1000 as in UpdateSimulationResultLabels, so
                            // both paths show equal values.
                            _resHeatCapacity.Text = UnitConverter.FormatHeatCapacity(isoResult.InternalHeatCapacity / 1000.0, "F3");
                            
                            // Console output
                            Console.WriteLine("");
                            Console.WriteLine("=== ISO 13786 Dynamic Properties (24h) ===");
                            Console.WriteLine($"Decrement Factor:        {isoResult.DecrementFactor:F3}");
                            Console.WriteLine($"Time Shift (Periodic):   {isoResult.TimeShiftPeriodic:F2} h");
                            Console.WriteLine($"Interior Admittance:     {UnitConverter.FormatAdmittance(isoResult.InternalAdmittance, "F3")}");
                            Console.WriteLine($"Internal Heat Capacity:  {UnitConverter.FormatHeatCapacity(isoResult.InternalHeatCapacity / 1000.0, "F3")}");
                        });
                    }
                    catch (Exception isoEx)
                    {
                        Application.Instance.AsyncInvoke(() => {
                            // The warning is written from the UI thread.
                            Console.WriteLine("ISO Calculation Warning: " + isoEx.Message);
                        });
                    }

                    Application.Instance.AsyncInvoke(() => {
                        // A stale run neither completes the bar nor switches the view away from
                        // Geometry.
                        if (generation != _resultsGeneration) return;
                        _progressBar.Value = 100;
                        SwitchView("Thermal");
                    });
                });
            }
            catch (Exception ex)
            {
                // Reached when meshing, solving, the Glaser step or rendering throws on the
                // worker, because the await rethrows the exception here. _isSimulationRun stays
                // false, so callers see that no results exist.
                Console.WriteLine("Error: " + ex.Message);
                MessageBox.Show(ex.Message, "Simulation Error", MessageBoxType.Error);
                _progressBar.Value = 0;
            }
            finally
            {
                // Re-enabling is posted to the UI thread like the result callbacks, ending the
                // busy state after both success and failure.
                Application.Instance.AsyncInvoke(() =>
                {
                    if (_simulateBtn != null) _simulateBtn.Enabled = true;
                });
            }
        }

        private void UpdateLayerTemperatures(List<KoalaSolver.Element> elements)
        {
             // Only asks the grid to repaint; the elements argument is not read.
             _layerGrid.Invalidate();
        }

        /// <summary>
        /// The Skia image is encoded to PNG at quality 100 and decoded into an Eto bitmap. The
        /// Skia image and the encoded data are disposed once the bitmap has been built from them.
        /// </summary>
        private Eto.Drawing.Image ToEtoImage(SkiaSharp.SKImage skImage)
        {
            using (skImage)
            using (var encoded = skImage.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100))
            {
                return new Eto.Drawing.Bitmap(encoded.AsStream());
            }
        }

        /// <summary>
        /// Saves the live construction, with its boundary values, under a file name based on its
        /// name. Errors are shown in an information box and leave the construction unchanged.
        /// </summary>
        private void SaveConstruction()
        {
            var dialog = new SaveFileDialog
            {
                FileName = _construction.Name + ".json",
                Filters = { new FileFilter("JSON Files", ".json") }
            };
            if (dialog.ShowDialog(this) == DialogResult.Ok)
            {
                try
                {
                    _construction.Save(dialog.FileName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error saving file: " + ex.Message, "Error", MessageBoxType.Information);
                }
            }
        }

        private void ImportLicense()
        {
            // The same dialog that RunSimulation shows when no licence is available.
            var dialog = new LicenseDialog();
            dialog.ShowModal(this);
        }

        /// <summary>
        /// Loads a construction from JSON, replaces _construction with it and rebuilds the grid
        /// from its layers and boundary fields. Unlike LoadExample, the boundary rows take the
        /// loaded temperatures, resistances and humidities instead of fixed values. A null load
        /// result changes nothing, and errors go to the console and an error box.
        /// </summary>
        private void OpenConstruction()
        {
            var dialog = new OpenFileDialog
            {
                Filters = { new FileFilter("JSON Files", ".json") }
            };
            if (dialog.ShowDialog(this) == DialogResult.Ok)
            {
                try
                {
                    // Load construction (Construction class has Load method)
                    var loaded = Construction.Load(dialog.FileName);
                    // _construction is replaced before the name box is set, so the box's
                    // TextChanged handler writes into the loaded object.
                    if (loaded != null)
                    {
                        _construction = loaded;
                        _nameBox.Text = _construction.Name;
                        
                        // The loaded mesh size and unit length are shown with the handlers
                        // silenced. Unlike a user edit, they are not saved as the last used
                        // settings.
                        _suppressSettingEvents = true;
                        try
                        {
                            _targetElementSize.Value = UnitConverter.ToLengthUI(_construction.TargetElementSize);
                            _unitLength.Value = UnitConverter.ToLengthUI(_construction.UnitLength);
                        }
                        finally
                        {
                            _suppressSettingEvents = false;
                        }
                        
                        // Reconstruct VM layers
                        _layers.Clear();
                        
                        // Add Exterior
                        var vmExt = new LayerViewModel
                        {
                            IsBoundary = true,
                            BoundaryType = "Exterior",
                            BoundaryTemperature = _construction.OutdoorTemperature,
                            BoundaryResistance = _construction.Rse,
                            BoundaryRh = _construction.OutdoorRelativeHumidity
                        };
                        // The rows are rebuilt in the usual layout: Exterior first, the loaded
                        // layers in file order, Interior last.
                        vmExt.UpdateFromLayer();
                        _layers.Add(vmExt);
                        
                        foreach (var l in _construction.Layers)
                        {
                            // Only two descriptions are used here. Any layer that is not
                            // homogeneous, including a profile layer, shows "Inhomogeneous Layer"
                            // until it is edited.
                            var vm = new LayerViewModel
                            {
                                Id = _layers.Count,
                                Description = l is HomogeneousLayer ? "Homogeneous Layer" : "Inhomogeneous Layer",
                                Layer = l
                            };
                            vm.UpdateFromLayer();
                            _layers.Add(vm);
                        }
                        
                        // Add Interior
                         var vmInt = new LayerViewModel
                        {
                            IsBoundary = true,
                            BoundaryType = "Interior",
                            BoundaryTemperature = _construction.IndoorTemperature,
                            BoundaryResistance = _construction.Rsi,
                            BoundaryRh = _construction.IndoorRelativeHumidity
                        };
                        vmInt.UpdateFromLayer();
                        _layers.Add(vmInt);
                        
                        // Invalidate simulation results
                        InvalidateSimulationResults();
                         // Both U-value labels are blanked and the progress bar is reset.
                         // UpdateGeometry below recomputes the estimated U-value from the loaded
                         // layers.
                         _resUValueParallel.Text = "-";
                         _resUValueFEM.Text = "-";
                         _progressBar.Value = 0;
                        
                        RenumberLayers();

                        UpdateGeometry();
                        Console.WriteLine("Opened " + dialog.FileName);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Open Error: " + ex.Message);
                    MessageBox.Show(ex.Message, "Open Error", MessageBoxType.Error);
                }
            }
        }

        /// <summary>
        /// Asks for the file first, then runs the simulation if no solved results exist. It returns
        /// without writing when the run did not produce any, for example after the licence dialog
        /// or an error.
        /// </summary>
        private async void ExportCsv_Click(object sender, EventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                FileName = _construction.Name + "_Report.csv",
                Filters = { new FileFilter("CSV Files", ".csv") }
            };
            if (dialog.ShowDialog(this) == DialogResult.Ok)
            {
                try
                {
                    if (!_isSimulationRun || _nodes == null || _elements == null) 
                    {
                        await RunSimulation();
                    }

                    if (!_isSimulationRun || _nodes == null || _elements == null)
                    {
                        return; 
                    }
                    
                    // The report pairs the live construction with the mesh of the last finished
                    // run; layer edits clear that mesh, so the two match.
                    Solver.GenerateCsvReport(_construction, _nodes, _elements, dialog.FileName, UnitSettings.CurrentSysEnum == UnitSysEnum.Imperial);
                    Console.WriteLine("Exported Detailed CSV Report.");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Export CSV Error: " + ex.Message);
                    MessageBox.Show(ex.Message, "Export CSV Error", MessageBoxType.Error);
                }
            }
        }

        /// <summary>
        /// Unlike the CSV export, this runs the simulation before showing the save dialog, and it
        /// gives up if no run finished.
        /// </summary>
        private async void ExportIdf_Click(object sender, EventArgs e)
        {
            if (!_isSimulationRun)
            {
                await RunSimulation();
                if (!_isSimulationRun) return;
            }

            var dialog = new SaveFileDialog
            {
                FileName = _construction.Name + ".idf",
                Filters = { new FileFilter("EnergyPlus IDF", ".idf") }
            };
            if (dialog.ShowDialog(this) == DialogResult.Ok)
            {
                try
                {
                    double? uValue = null;
                    if (_nodes != null)
                    {
                        // The FEM U-value is recomputed from the solved nodes and handed to the
                        // IDF writer. When no mesh exists, null is passed instead.
                        uValue = KoalaSolver.Solver.CalculateFemUValue(_construction, _nodes);
                    }
                    string idfContent = KoalaSolver.IdfExporter.ToIdf(_construction, uValue);
                    File.WriteAllText(dialog.FileName, idfContent);
                    Console.WriteLine($"Exported IDF to {dialog.FileName}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Export IDF Error: " + ex.Message);
                    MessageBox.Show(ex.Message, "Export IDF Error", MessageBoxType.Error);
                }
            }
        }

        /// <summary>
        /// Writes five figures next to the chosen file, with names built from its base name. For
        /// example, choosing out/wall.svg exports out/wall_geometry,
        /// out/wall_construction_geometry, out/wall_thermal, out/wall_heat_flux and
        /// out/wall_humidity, all in SVG format.
        /// </summary>
        private async void ExportFigure_Click(object sender, EventArgs e)
        {
            if (!_isSimulationRun)
            {
                await RunSimulation();
                if (!_isSimulationRun) return;
            }

            var dialog = new SaveFileDialog
            {
                FileName = _construction.Name,
                Filters = 
                { 
                    new FileFilter("PNG Image (*.png)", ".png"),
                    new FileFilter("PDF Document (*.pdf)", ".pdf"),
                    new FileFilter("SVG Image (*.svg)", ".svg")
                }
            };

            if (dialog.ShowDialog(this) == DialogResult.Ok)
            {
                try
                {
                    // The mesh can be gone here if an edit made while the dialog was open cleared
                    // the results; then nothing is written.
                    if (_nodes == null || _elements == null) return;
                    
                    string ext = Path.GetExtension(dialog.FileName).ToLower();
                    // Any extension other than .pdf or .svg, including none, exports PNG.
                    var format = ExportFormat.Png;
                    if (ext == ".pdf") format = ExportFormat.Pdf;
                    else if (ext == ".svg") format = ExportFormat.Svg;
                    
                    Console.WriteLine($"Exporting {format} to {dialog.FileName}...");

                    string path = Path.GetDirectoryName(dialog.FileName);
                    string nameBase = Path.GetFileNameWithoutExtension(dialog.FileName);
                    
                    SkiaExporter.Export(_construction, _nodes, _elements, Path.Combine(path, nameBase + "_geometry"), format, VisualizationType.Geometry, Colormap.Viridis, null, null, true, UnitSettings.CurrentSysEnum == UnitSysEnum.Imperial);
                    // This figure is drawn from the construction alone, without the mesh.
                    SkiaExporter.ExportGeometry(_construction, Path.Combine(path, nameBase + "_construction_geometry"), format, UnitSettings.CurrentSysEnum == UnitSysEnum.Imperial);
                    SkiaExporter.Export(_construction, _nodes, _elements, Path.Combine(path, nameBase + "_thermal"), format, VisualizationType.Temperature, Colormap.Viridis, null, null, true, UnitSettings.CurrentSysEnum == UnitSysEnum.Imperial);
                    SkiaExporter.Export(_construction, _nodes, _elements, Path.Combine(path, nameBase + "_heat_flux"), format, VisualizationType.HeatFlux, Colormap.Magma, null, null, true, UnitSettings.CurrentSysEnum == UnitSysEnum.Imperial);
                    SkiaExporter.Export(_construction, _nodes, _elements, Path.Combine(path, nameBase + "_humidity"), format, VisualizationType.Humidity, Colormap.Humidity, null, null, true, UnitSettings.CurrentSysEnum == UnitSysEnum.Imperial);

                    Console.WriteLine("Export Complete.");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Export Figure Error: " + ex.Message);
                    MessageBox.Show(ex.Message, "Export Error", MessageBoxType.Error);
                }
            }
        }

        private void ShowAbout()
        {
            // Shown modally; nothing here depends on its result.
            var dialog = new AboutDialog();
            dialog.ShowModal(this);
        }

        /// <summary>
        /// Disables the button of the chosen view and shows its image. Result views start a run
        /// first when none has finished. If that run fails or is refused, the empty result view is
        /// shown anyway. The Geometry path never awaits, so it finishes before the call returns.
        /// </summary>
        private async void SwitchView(string viewName)
        {
            // For example, SwitchView("Flux") leaves only the Heat Flux button disabled.
            _btnGeometry.Enabled = viewName != "Geometry";
            _btnThermal.Enabled = viewName != "Thermal";
            _btnFlux.Enabled = viewName != "Flux";
            _btnGlaser.Enabled = viewName != "Vapor";

            if (viewName == "Thermal" || viewName == "Flux" || viewName == "Vapor") 
            {
                if (!_isSimulationRun)
                {
                    await RunSimulation();
                    // The run ends by showing Thermal, so the asked-for view and its buttons are set again.
                    if (_isSimulationRun) { SwitchView(viewName); return; }
                }
            }

            // An unknown name leaves the current content in place, while the buttons above are
            // still updated for it.
            if (viewName == "Geometry")
                _viewContainer.Content = _geometryView;
            else if (viewName == "Thermal")
                _viewContainer.Content = _thermalView;
            else if (viewName == "Flux")
                _viewContainer.Content = _fluxView;
            else if (viewName == "Vapor")
                _viewContainer.Content = _glaserView;
        }
    }
}
