/*
 * Drives the stand-alone main window the way a user would, through its menus, buttons, grid
 * double-clicks and dialogs, on a headless platform. The UiDriver helpers read private fields by
 * name (Field), locate controls by type or by the label before them (Find, After), and record
 * every dialog and message box in Shown. OnDialog registers a handler for the next dialog, so it
 * is always set up before the click that opens that dialog. File-dialog and message-box answers
 * are queued on Platform before the action that asks for them. The tests assume the window opens
 * on the default three-layer wall, and several check that the grid and the Construction stay in
 * step after each change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using KoalaSolver;
using KoalaSolver.Serialization;
using Newtonsoft.Json;
using Xunit;
using Platform = Eto.GtkSharp.Platform;

namespace Koala.Tests
{
    /// <summary>
    /// The jobs of the stand-alone program's main window, driven through its own menus, buttons
    /// and dialogs on the headless platform.
    /// </summary>
    [Collection("UI")]
    public class MainFormTests : UiDriver
    {
        /// <summary>
        /// This is read afresh on each access, because opening a file replaces the object (see
        /// NotSame below).
        /// </summary>
        private Construction Construction => Field<Construction>(Form, "_construction");

        /// <summary>
        /// The layer grid is the first GridView in the form.
        /// </summary>
        private GridView LayerGrid => Find<GridView>(Form);

        /// <summary>
        /// This list includes the exterior boundary row at the start and the interior boundary row
        /// at the end.
        /// </summary>
        private List<LayerViewModel> Rows => Items<LayerViewModel>(LayerGrid);

        /// <summary>
        /// A primary-button press at the origin, used to raise MouseDown on a MaterialSlot as a
        /// click would.
        /// </summary>
        private static MouseEventArgs LeftClick => new MouseEventArgs(MouseButtons.Primary, Keys.None, PointF.Empty);

        private static List<T> Items<T>(GridView grid) => grid.DataStore.Cast<T>().ToList();

        /// <summary>
        /// Boundary rows are removed, so index 0 here is Construction.Layers[0].
        /// </summary>
        private List<LayerViewModel> LayerRows => Rows.Where(r => !r.IsBoundary).ToList();

        /// <summary>
        /// Layers are compared by type, thickness and base material name rather than by reference.
        /// That lets copies read from a file or rebuilt from an example compare equal to the
        /// original.
        /// </summary>
        private static IEnumerable<(Type, double, string)> Describe(IEnumerable<Layer> layers) =>
            layers.Select(l => (l.GetType(), l.Thickness, l.BaseMaterial.Name)).ToList();

        /// <summary>
        /// These are the grid's invariants: the exterior row comes first and the interior row last.
        /// The layer rows hold the same layer objects, in the same order, as the construction, and
        /// are numbered 1, 2, 3 and so on.
        /// </summary>
        private void AssertGridMatchesConstruction()
        {
            Assert.Equal("Exterior", Rows[0].BoundaryType);
            Assert.Equal("Interior", Rows[^1].BoundaryType);
            Assert.Equal(Construction.Layers, LayerRows.Select(r => r.Layer));
            Assert.Equal(Enumerable.Range(1, LayerRows.Count), LayerRows.Select(r => r.Id));
        }

        [Fact]
        public void StartMeshesAndDrawsTheDefaultWallAndPrintsTheLicenceLines()
        {
            var c = Construction;
            Assert.Equal(ConstructionExamples.GetDefaultConstruction().Name, Find<TextBox>(Form).Text);
            AssertGridMatchesConstruction();
            Assert.Equal(3, c.Layers.Count);
            Assert.NotEmpty(Field<List<Node>>(Form, "_nodes"));
            // A non-trivial drawing of the meshed wall shows that startup also meshes and renders
            // it.
            Assert.True(Find<ResizableImageView>(Form).Image.Width > 100);
            Assert.Equal(UnitConverter.FormatUValue(c.CalculateUValue(), "F3"), After<Label>(Form, "Est. U-Value:").Text);
            // The default layers are 0.015 + 0.16 + 0.0125 m = 0.1875 m, which is 18.75 cm and is
            // shown rounded to 18.8 cm.
            Assert.Equal("Thickness: 18.8 cm", After<Label>(Form, "Assembly Data:").Text);
            var console = Find<TextArea>(Form).Text;
            Assert.Contains("Hardware ID: " + LicenseCheck.GetHardwareID(), console);
            // No licence file exists in the test configuration, so the console reports none
            // available.
            Assert.Contains("License file available: False", console);
            Assert.Contains("Status: " + LicenseCheck.GetLicenseStatus(), console);
        }

        [Fact]
        public void EveryExampleMenuEntryLoadsItsConstruction()
        {
            // Examples are keyed by name so that each menu entry's text can look up the
            // construction it should load.
            var examples = ModelTests.MenuExamples().ToDictionary(e => e.Name);
            var menu = (ButtonMenuItem)((ButtonMenuItem)Form.Menu.Items.First(i => i.Text == "&File")).Items.First(i => i.Text == "Examples");
            // The Examples menu holds one level of group submenus. Their entries are flattened
            // into a single list.
            var entries = menu.Items.OfType<ButtonMenuItem>().SelectMany(g => g.Items.OfType<ButtonMenuItem>()).ToList();
            Assert.Equal(12, entries.Count);
            foreach (var entry in entries)
            {
                // PerformClick loads the example, and the checks below compare the name, layers
                // and unit length with the source definition.
                entry.PerformClick();
                var example = examples[entry.Text];
                Assert.Equal(example.Name, Find<TextBox>(Form).Text);
                AssertGridMatchesConstruction();
                Assert.Equal(Describe(example.Layers), Describe(LayerRows.Select(r => r.Layer)));
                Assert.Equal(example.UnitLength, Construction.UnitLength);
            }
            // Distinct names mean the twelve clicks loaded twelve different examples.
            Assert.Equal(12, entries.Select(e => e.Text).Distinct().Count());

            // The thickness stepper is in centimetres, so 8 becomes 0.08 m.
            OnDialog<EditLayerDialog>(d => { After<NumericStepper>(d, "Thickness").Value = 8; Click(d, "OK"); });
            DoubleClick(LayerGrid, LayerRows[1]);
            Assert.Equal(0.08, Construction.Layers[1].Thickness, 9);
            // The edit was made on the last example, which was still loaded after the loop.
            // Switching away first means the following click has to rebuild that example from its
            // definition.
            entries[0].PerformClick();
            entries[^1].PerformClick(); // a fresh example, without the edit
            Assert.Equal(Describe(examples[entries[^1].Text].Layers), Describe(Construction.Layers));
        }

        [Fact]
        public void SaveAndOpenConstructionRoundTripThroughTheFileDialogs()
        {
            var path = Path.Combine(TempDir, "wall.json");
            Find<TextBox>(Form).Text = "Round Trip Wall";
            // Adding a profile layer means the saved file also has to carry a ProfileStudLayer.
            Click(Form, "Add Profile");
            var saved = Construction;
            var (savedLayers, savedWidth) = (Describe(saved.Layers), saved.UnitLength);
            // The queued path answers the save dialog that the menu action opens.
            Platform.FileDialogAnswers.Enqueue(path);
            Menu("File", "Save Construction...");
            Assert.True(File.Exists(path));

            // Loading another example first ensures the open really replaces what is on screen.
            Menu("File", "Examples", "Metric", "Concrete Slab Floor");
            Platform.FileDialogAnswers.Enqueue(path);
            Menu("File", "Open Construction...");
            // Opening a file creates a new Construction object rather than filling the old one.
            Assert.NotSame(saved, Construction);
            Assert.Equal("Round Trip Wall", Find<TextBox>(Form).Text);
            Assert.Equal(savedLayers, Describe(Construction.Layers));
            AssertGridMatchesConstruction();
            // The Unit Length stepper shows centimetres, hence the factor of 100.
            Assert.Equal(savedWidth * 100, After<NumericStepper>(Form, "Unit Length").Value, 6);
            Assert.Contains("Opened " + path, Find<TextArea>(Form).Text);
        }

        [Fact]
        public void ImperialUnitsRelabelTheWindowAndLibrariesAndAreReadAtTheNextStart()
        {
            Menu("Settings", "Units", "Imperial (IP)");
            Assert.Contains(Form.Children, c => c is Label { Text: "Mesh Size (in):" });
            Assert.Equal(Construction.UnitLength / 0.0254, After<NumericStepper>(Form, "Unit Length (in)").Value, 6);
            Assert.Equal("Thk. (in)", LayerGrid.Columns[2].HeaderText);
            Assert.Equal("T (°F)", LayerGrid.Columns[7].HeaderText);
            // The exterior row shows -10 °C converted: -10 · 1.8 + 32 = 14.0 °F.
            Assert.Equal("14.0", Rows[0].Temperature);
            // 0.015 m / 0.0254 = 0.59 in, formatted with two decimals.
            Assert.Equal((0.015 / 0.0254).ToString("F2"), Rows[1].Thickness);
            // 0.1875 m / 0.0254 = 7.38 in, shown as 7.4 in.
            Assert.StartsWith("Thickness: 7.4 in", After<Label>(Form, "Assembly Data:").Text);

            OnDialog<EditLayerDialog>(d =>
            {
                Assert.NotNull(After<NumericStepper>(d, "Thickness (in):"));
                var materials = Find<GridView>(Find<MaterialLibraryView>(d));
                Assert.Contains(materials.Columns, c => c.HeaderText == "Cond. (Btu·in/(h·ft²·°F))");
                Assert.Contains(materials.Columns, c => c.HeaderText == "Dens. (lb/ft³)");
                var boundaries = Find<GridView>(Find<BoundaryLibraryView>(d));
                Assert.Contains(boundaries.Columns, c => c.HeaderText == "Temp (°F)");
                // 20 °C converted gives 68.0 °F.
                Assert.Equal("68.0", Items<BoundaryItem>(boundaries).First(b => b.Name == "Interior (Horizontal Flow)").Temperature);
                Click(d, "Cancel");
            });
            DoubleClick(LayerGrid, Rows[1]);

            // Changing units writes the choice to the settings file at once.
            var imperialFile = File.ReadAllText(SettingsFile);
            Assert.Equal(UnitSysEnum.Imperial, JsonConvert.DeserializeObject<AppSettings>(imperialFile).UnitSysEnum);
            Menu("Settings", "Units", "Metric (SI)");
            Assert.Contains(Form.Children, c => c is Label { Text: "Mesh Size (cm):" });
            // Switching back to metric overwrote the file, so the imperial content is restored
            // before a new window reads it at construction.
            File.WriteAllText(SettingsFile, imperialFile); // as the imperial session left it
            var next = new MainForm();
            Assert.Contains(next.Children, c => c is Label { Text: "Mesh Size (in):" });
            Assert.Equal("Thk. (in)", Find<GridView>(next).Columns[2].HeaderText);
        }

        [Fact]
        public void MeshSizeAndUnitLengthSteppersAreStoredAndSavedAndRemesh()
        {
            var fine = Field<List<Node>>(Form, "_nodes");
            // The Mesh Size stepper is in centimetres, so 1.0 becomes 0.01 m, a coarser mesh with
            // fewer nodes than at startup.
            After<NumericStepper>(Form, "Mesh Size").Value = 1.0;
            Assert.Equal(0.01, Construction.TargetElementSize, 9);
            var nodes = Field<List<Node>>(Form, "_nodes");
            Assert.True(nodes.Count < fine.Count);

            // 40 cm makes the unit length 0.4 m. The remeshed nodes must then end at x = 0.4, and
            // the narrower model has fewer nodes.
            After<NumericStepper>(Form, "Unit Length").Value = 40;
            Assert.Equal(0.4, Construction.UnitLength, 9);
            var remeshed = Field<List<Node>>(Form, "_nodes");
            Assert.NotSame(nodes, remeshed);
            Assert.Equal(0.4, remeshed.Max(n => n.X), 9);
            Assert.True(remeshed.Count < nodes.Count);

            // Both stepper values are saved in metres in the settings file.
            var settings = JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(SettingsFile));
            Assert.Equal(0.01, settings.LastMeshSizeMeter, 9);
            Assert.Equal(0.4, settings.LastUnitLengthMeter, 9);
        }

        [Fact]
        public void AddButtonsPutTheirLayersJustBeforeTheInteriorRow()
        {
            Click(Form, "Add Layer");
            Click(Form, "Add Stud");
            Click(Form, "Add Profile");
            AssertGridMatchesConstruction();
            // The three new layers follow the three default ones, which puts them just before the
            // interior row.
            var added = Construction.Layers.Skip(3).ToList();
            Assert.Equal(Material.Brick.Name, Assert.IsType<HomogeneousLayer>(added[0]).BaseMaterial.Name);
            Assert.Equal(Material.Timber.Name, Assert.IsType<InhomogeneousLayer>(added[1]).SecondaryMaterial.Name);
            Assert.Equal(StudProfileType.C, Assert.IsType<ProfileStudLayer>(added[2]).ProfileType);
            // The assembly data label is recalculated to include the added layers.
            Assert.Equal("Thickness: 56.8 cm", After<Label>(Form, "Assembly Data:").Text);
        }

        [Fact]
        public void RemoveDropsTheSelectedLayerAndRefusesABoundaryRow()
        {
            Select<LayerViewModel>(LayerGrid, r => r.BoundaryType == "Interior");
            Click(Form, "Remove");
            // A boundary row cannot be removed. The warning is recorded, and all 5 rows (two
            // boundaries and three layers) remain.
            Assert.Contains("[MessageBox Warning] Warning: Cannot remove boundary layers. -> Ok", Shown);
            Assert.Equal(5, Rows.Count);

            // Select returns the chosen row, so the test can check afterwards that both the row
            // and its layer are gone.
            var stud = Select<LayerViewModel>(LayerGrid, r => r.Layer is InhomogeneousLayer);
            Click(Form, "Remove");
            Assert.DoesNotContain(stud, Rows);
            Assert.DoesNotContain(stud.Layer, Construction.Layers);
            AssertGridMatchesConstruction();
        }

        [Fact]
        public void ArrowsMoveTheGridRowAndTheConstructionLayerTogether()
        {
            // The original order is copied because Construction.Layers is reordered in place.
            var order = Construction.Layers.ToList();
            Select<LayerViewModel>(LayerGrid, r => r.Layer == order[0]);
            Click(Form, "↓");
            // Moving the first layer down swaps it with the second.
            Assert.Equal(new[] { order[1], order[0], order[2] }, Construction.Layers);
            AssertGridMatchesConstruction();

            Select<LayerViewModel>(LayerGrid, r => r.Layer == order[2]);
            Click(Form, "↑");
            // After the first move the list is [1, 0, 2]. Moving order[2] up from the last
            // position gives [1, 2, 0].
            Assert.Equal(new[] { order[1], order[2], order[0] }, Construction.Layers);
            AssertGridMatchesConstruction();

            Select<LayerViewModel>(LayerGrid, r => r.Layer == order[1]);
            Click(Form, "↑"); // already next to the exterior row
            Select<LayerViewModel>(LayerGrid, r => r.Layer == order[0]);
            Click(Form, "↓"); // already next to the interior row
            // Both edge moves are no-ops, so the order stays [1, 2, 0].
            Assert.Equal(new[] { order[1], order[2], order[0] }, Construction.Layers);
        }

        [Fact]
        public void EditLayerDialogTurnsALayerIntoStudsWithMaterialsFromTheLibraryAndTheSelectionDialog()
        {
            var row = LayerRows[0];
            OnDialog<EditLayerDialog>(d =>
            {
                Find<RadioButton>(d, "Inhomogeneous (Stud / Gap)").Checked = true;
                // Thickness and widths are entered in centimetres: 12, 6, 54 and 3 become 0.12,
                // 0.06, 0.54 and 0.03 m.
                After<NumericStepper>(d, "Thickness").Value = 12;
                After<NumericStepper>(d, "Stud Width").Value = 6;
                After<NumericStepper>(d, "Gap Width").Value = 54;
                After<NumericStepper>(d, "Start Offset").Value = 3;
                Select<MaterialItem>(Find<GridView>(Find<MaterialLibraryView>(d)), m => m.Name == "Wood Fibre Board");
                // The material selected in the library goes to the gap and becomes the layer's
                // base material.
                Click(d, "Assign to Gap");
                // This handler answers the selection dialog that the click on the second material
                // slot (the stud) opens. Plywood therefore becomes the secondary material.
                OnDialog<UnifiedSelectionDialog>(u =>
                {
                    Select<MaterialItem>(Find<GridView>(u), m => m.Name == "Plywood");
                    Click(u, "Select");
                });
                Raise(d.Children.OfType<MaterialSlot>().ElementAt(1), "MouseDown", LeftClick);
                Click(d, "OK");
            });
            DoubleClick(LayerGrid, row);

            var studs = Assert.IsType<InhomogeneousLayer>(Construction.Layers[0]);
            // The dialog changes the layer type in place: the construction and the grid row hold
            // the same new object.
            Assert.Same(studs, row.Layer);
            Assert.Equal((0.12, 0.06, 0.54, 0.03), (studs.Thickness, studs.StudWidth, studs.GapWidth, studs.StartOffset));
            Assert.Equal(("Wood Fibre Board", "Plywood"), (studs.BaseMaterial.Name, studs.SecondaryMaterial.Name));
            Assert.Equal("Wood Fibre Board / Plywood", Rows[1].Material);
            // The mesh top is the new 0.12 m layer plus the unchanged 0.16 m and 0.0125 m layers,
            // which shows the wall was remeshed after OK.
            Assert.Equal(0.12 + 0.16 + 0.0125, Field<List<Node>>(Form, "_nodes").Max(n => n.Y), 9);
        }

        [Fact]
        public void EditLayerDialogSetsProfileTypeRotationFlipsAndInfill()
        {
            Click(Form, "Add Profile");
            var row = LayerRows[^1];
            OnDialog<EditLayerDialog>(d =>
            {
                var type = After<DropDown>(d, "Profile Type");
                // Items are picked by key rather than by position, so the dropdown order does not
                // matter.
                type.SelectedIndex = type.Items.IndexOf(type.Items.First(i => i.Key == "I"));
                var rotation = After<DropDown>(d, "Rotation");
                rotation.SelectedIndex = rotation.Items.IndexOf(rotation.Items.First(i => i.Key == "90"));
                Find<CheckBox>(d, "Flip X").Checked = true;
                Find<CheckBox>(d, "Flip Y").Checked = true;
                // The value is in centimetres: 0.2 becomes 0.002 m.
                After<NumericStepper>(d, "Flange Thickness").Value = 0.2;
                Select<MaterialItem>(Find<GridView>(Find<MaterialLibraryView>(d)), m => m.Name == "Aluminium");
                // The Profile button assigns the selected library material to the profile itself
                // (the secondary material). Infill assigns it to the infill slot.
                Click(d, "Profile");
                Select<MaterialItem>(Find<GridView>(Find<MaterialLibraryView>(d)), m => m.Name == "Fiberglass Batt");
                Click(d, "Infill");
                Click(d, "OK");
            });
            var before = row.Layer;
            DoubleClick(LayerGrid, row);

            var profile = Assert.IsType<ProfileStudLayer>(row.Layer);
            // A profile layer edited as a profile keeps its object identity.
            Assert.Same(before, profile);
            Assert.Equal((StudProfileType.I, ProfileRotation.R90, true, true), (profile.ProfileType, profile.Rotation, profile.FlipX, profile.FlipY));
            Assert.Equal(0.002, profile.FlangeThickness, 9);
            Assert.Equal(("Aluminium", "Fiberglass Batt"), (profile.SecondaryMaterial.Name, profile.InfillSlot.Material?.Name));
            // The row description is built from the profile type and the profile material.
            Assert.Equal("I-Profile Aluminium Layer", row.Description);
        }

        [Fact]
        public void EditLayerDialogTurnsStudsIntoAHomogeneousBoundaryLayer()
        {
            var row = LayerRows[1];
            OnDialog<EditLayerDialog>(d =>
            {
                Find<RadioButton>(d, "Homogeneous (Single Material)").Checked = true;
                // Tab 1 holds the boundary library. "Assign Material" then puts the chosen
                // boundary condition into the base slot.
                Find<TabControl>(d).SelectedIndex = 1;
                Select<BoundaryItem>(Find<GridView>(Find<BoundaryLibraryView>(d)), b => b.Name == "Ventilated Cavity");
                Click(d, "Assign Material");
                Click(d, "OK");
            });
            DoubleClick(LayerGrid, row);

            var layer = Assert.IsType<HomogeneousLayer>(Construction.Layers[1]);
            Assert.Same(layer, row.Layer);
            Assert.Equal("Ventilated Cavity", layer.BaseSlot.Boundary?.Name);
            // The 0.16 m thickness of the stud layer is kept when its type changes.
            Assert.Equal(0.16, layer.Thickness, 9);
        }

        [Fact]
        public void BoundaryRowsTakeTheSelectedConditionIntoTheConstruction()
        {
            foreach (var (zone, name) in new[] { ("Exterior", "Unheated Space"), ("Interior", "Interior (Downward Flow)") })
            {
                BoundaryCondition chosen = null;
                OnDialog<BoundarySelectionDialog>(d =>
                {
                    chosen = Select<BoundaryItem>(Find<GridView>(d), b => b.Name == name).Boundary;
                    Click(d, "Select");
                });
                // Double-clicking a boundary row opens the boundary selection dialog whose handler
                // is registered above.
                DoubleClick(LayerGrid, Rows.First(r => r.BoundaryType == zone));
                Assert.Equal(name, chosen.Name);
                var row = Rows.First(r => r.BoundaryType == zone);
                // The row shows the chosen temperature with one decimal and the humidity with
                // none.
                Assert.Equal(chosen.Temperature.ToString("F1"), row.Temperature);
                Assert.Equal(chosen.RelativeHumidity.ToString("F0"), row.Rh);
            }
            // c is captured before the example is loaded. The checks after the menu load therefore
            // show that the example's boundary values are written into this same Construction
            // object.
            var c = Construction;
            // Each chosen condition sets its side's temperature, surface resistance and relative
            // humidity.
            Assert.Equal((5.0, 0.13, 70.0), (c.OutdoorTemperature, c.Rse, c.OutdoorRelativeHumidity));
            Assert.Equal((20.0, 0.17, 50.0), (c.IndoorTemperature, c.Rsi, c.IndoorRelativeHumidity));

            Menu("File", "Examples", "Metric", "Masonry Wall with ETICS"); // as its rows show, humidities kept
            Assert.Equal((-10.0, 0.04, 70.0), (c.OutdoorTemperature, c.Rse, c.OutdoorRelativeHumidity));
            Assert.Equal((20.0, 0.13, 50.0), (c.IndoorTemperature, c.Rsi, c.IndoorRelativeHumidity));
        }

        [Fact]
        public void MaterialLibrarySearchesSortsAddsEditsRemovesSavesLoadsAndRestores()
        {
            var file = Path.Combine(TempDir, "materials.json");
            // The layers are copied so the test can show at the end that Cancel left the
            // construction unchanged.
            var layers = Construction.Layers.ToList();
            OnDialog<EditLayerDialog>(d =>
            {
                var lib = Find<MaterialLibraryView>(d);
                var grid = Find<GridView>(lib);
                int count = Items<MaterialItem>(grid).Count;
                // The search ignores case: "WOOL" finds only Mineral Wool.
                Find<SearchBox>(lib).Text = "WOOL";
                Assert.Equal(new[] { "Mineral Wool" }, Items<MaterialItem>(grid).Select(m => m.Name));
                Find<SearchBox>(lib).Text = "";
                // Clicking the Conductivity header sorts the list in ascending order of
                // conductivity.
                Raise(grid, "ColumnHeaderClick", new GridColumnEventArgs(grid.Columns.First(c => c.ID == "Conductivity")));
                var lambdas = Items<MaterialItem>(grid).Select(m => m.SortConductivity).ToList();
                Assert.Equal(lambdas.OrderBy(l => l), lambdas);

                // This handler answers the add dialog that the "+" click below opens.
                OnDialog<AddMaterialDialog>(a =>
                {
                    Find<TextBox>(a).Text = "Cork Board";
                    After<NumericStepper>(a, "Conductivity").Value = 0.045;
                    After<NumericStepper>(a, "Density").Value = 120;
                    After<NumericStepper>(a, "Vapor").Value = 10;
                    Find<EnumDropDown<HatchStyle>>(a).SelectedValue = HatchStyle.Insulation;
                    Click(a, "Add Material");
                });
                Click(lib, "+");
                var cork = Items<MaterialItem>(grid).Single(m => m.Name == "Cork Board").Material;
                Assert.Equal((0.045, 120.0, 10.0, HatchStyle.Insulation), (cork.Conductivity, cork.Density, cork.Mu, cork.HatchStyle));

                Select<MaterialItem>(grid, m => m.Name == "Cork Board");
                // Edit opens the dialog pre-filled with the selected material, and "Update
                // Material" changes that material.
                OnDialog<AddMaterialDialog>(a =>
                {
                    Assert.Equal("Cork Board", Find<TextBox>(a).Text);
                    After<NumericStepper>(a, "Conductivity").Value = 0.05;
                    Click(a, "Update Material");
                });
                Click(lib, "Edit");
                Assert.Equal(0.05, Items<MaterialItem>(grid).Single(m => m.Name == "Cork Board").Material.Conductivity, 9);

                // The queued path answers the save dialog. The file is then read back with
                // KoalaJson to check the edited conductivity.
                Platform.FileDialogAnswers.Enqueue(file);
                Click(lib, "Save Lib");
                Assert.Contains(KoalaJson.LoadFromFile<List<Material>>(file), m => m.Name == "Cork Board" && m.Conductivity == 0.05);

                Select<MaterialItem>(grid, m => m.Name == "Cork Board");
                Click(lib, "-");
                Assert.DoesNotContain(Items<MaterialItem>(grid), m => m.Name == "Cork Board");

                // A second material is added under Brick's name. Removing the selected new one
                // must leave the built-in Brick in place, which shows removal acts on the
                // selection and not on the name.
                OnDialog<AddMaterialDialog>(a => { Find<TextBox>(a).Text = Material.Brick.Name; Click(a, "Add Material"); });
                Click(lib, "+");
                Select<MaterialItem>(grid, m => m.Name == Material.Brick.Name && !m.Material.Equals(Material.Brick));
                Click(lib, "-");
                Assert.Equal(Material.Brick, Items<MaterialItem>(grid).Single(m => m.Name == Material.Brick.Name).Material);

                // The file saved earlier holds the starting materials plus Cork Board, so loading
                // it reports count + 1 materials.
                Platform.FileDialogAnswers.Enqueue(file);
                Click(lib, "Load Lib");
                Assert.Contains(Items<MaterialItem>(grid), m => m.Name == "Cork Board");
                Assert.Contains($"Library replaced with {count + 1} materials.", string.Join("\n", Shown));

                // Answering No to the confirmation leaves the library as it is. Yes restores the
                // default set, listed by name.
                Platform.MessageBoxAnswers.Enqueue(DialogResult.No);
                Click(lib, "Restore Defaults");
                Assert.Equal(count + 1, Items<MaterialItem>(grid).Count);
                Platform.MessageBoxAnswers.Enqueue(DialogResult.Yes);
                Click(lib, "Restore Defaults");
                Assert.Equal(MaterialLibrary.DefaultMaterials.Select(m => m.Name).OrderBy(n => n), Items<MaterialItem>(grid).Select(m => m.Name));
                Click(d, "Cancel");
            });
            DoubleClick(LayerGrid, LayerRows[0]);
            Assert.Equal(layers, Construction.Layers);
        }

        [Fact]
        public void BoundaryLibrarySearchesSortsAddsEditsRemovesSavesLoadsAndRestores()
        {
            var file = Path.Combine(TempDir, "boundaries.json");
            var indoor = Construction.IndoorTemperature;
            OnDialog<BoundarySelectionDialog>(d =>
            {
                var lib = Find<BoundaryLibraryView>(d);
                var grid = Find<GridView>(lib);
                // Neither name contains "basement", yet Unheated Space matches, so the search also
                // looks past the name. "attic" below works the same way and does not match the new
                // Cold Store.
                Find<SearchBox>(lib).Text = "basement";
                Assert.Equal(new[] { "Unheated Space" }, Items<BoundaryItem>(grid).Select(b => b.Name));
                Find<SearchBox>(lib).Text = "";
                // Clicking the Name header sorts the list in current-culture order.
                Raise(grid, "ColumnHeaderClick", new GridColumnEventArgs(grid.Columns.First(c => c.ID == "Name")));
                var names = Items<BoundaryItem>(grid).Select(b => b.Name).ToList();
                Assert.Equal(names.OrderBy(n => n, StringComparer.CurrentCulture), names);

                OnDialog<EditBoundaryDialog>(e =>
                {
                    Find<TextBox>(e).Text = "Cold Store";
                    // Zone index 1 gives an exterior condition, as the check on the new item
                    // shows.
                    After<DropDown>(e, "Zone").SelectedIndex = 1;
                    Find<TextArea>(e).Text = "Freezer room";
                    After<NumericStepper>(e, "Temperature").Value = -25;
                    After<NumericStepper>(e, "Relative Humidity").Value = 90;
                    After<NumericStepper>(e, "Surface Resistance").Value = 0.1;
                    Click(e, "OK");
                });
                Click(lib, "+");
                var cold = Items<BoundaryItem>(grid).Single(b => b.Name == "Cold Store").Boundary;
                Assert.Equal((-25.0, 0.1, 90.0, BoundaryZone.Exterior, "Freezer room"), (cold.Temperature, cold.SurfaceResistance, cold.RelativeHumidity, cold.Zone, cold.Description));
                Find<SearchBox>(lib).Text = "attic";
                Assert.Equal(new[] { "Unheated Space" }, Items<BoundaryItem>(grid).Select(b => b.Name));
                Find<SearchBox>(lib).Text = "";

                Select<BoundaryItem>(grid, b => b.Name == "Cold Store");
                OnDialog<EditBoundaryDialog>(e =>
                {
                    After<NumericStepper>(e, "Temperature").Value = -18;
                    Click(e, "OK");
                });
                Click(lib, "Edit");
                Assert.Equal(-18.0, Items<BoundaryItem>(grid).Single(b => b.Name == "Cold Store").Boundary.Temperature);

                Platform.FileDialogAnswers.Enqueue(file);
                Click(lib, "Save Lib");
                Assert.Contains(KoalaJson.LoadFromFile<List<BoundaryCondition>>(file), b => b.Name == "Cold Store" && b.Temperature == -18);

                Select<BoundaryItem>(grid, b => b.Name == "Cold Store");
                // Removing a boundary asks for confirmation, and Yes is queued for it.
                Platform.MessageBoxAnswers.Enqueue(DialogResult.Yes);
                Click(lib, "-");
                Assert.DoesNotContain(Items<BoundaryItem>(grid), b => b.Name == "Cold Store");

                Platform.FileDialogAnswers.Enqueue(file);
                Click(lib, "Load Lib");
                Assert.Contains(Items<BoundaryItem>(grid), b => b.Name == "Cold Store");

                Platform.MessageBoxAnswers.Enqueue(DialogResult.Yes);
                // Defaults restores the list from GetDefaults in that order, after a Yes to the
                // confirmation.
                Click(lib, "Defaults");
                Assert.Equal(BoundaryLibrary.GetDefaults().Select(b => b.Name), Items<BoundaryItem>(grid).Select(b => b.Name));
                Click(d, "Cancel");
            });
            DoubleClick(LayerGrid, Rows[^1]);
            // Cancelling the selection dialog leaves the indoor temperature as it was.
            Assert.Equal(indoor, Construction.IndoorTemperature);
        }

        [Fact]
        public void LicenseProductShowsStatusAndHardwareIdAndRefusesAnImportedFile()
        {
            var file = Path.Combine(TempDir, "bought.license");
            File.WriteAllText(file, "Licensee: Test User\nExpires: 2099-12-31\n");
            OnDialog<LicenseDialog>(d =>
            {
                Assert.Equal(LicenseCheck.GetHardwareID(), Find<TextBox>(d).Text);
                Assert.Equal(LicenseCheck.GetLicenseStatus(), After<Label>(d, "Current Status:").Text);
                Platform.FileDialogAnswers.Enqueue(file);
                // Importing copies the file to DefaultLicensePath under the test configuration
                // folder. The status stays the same because the content is not a valid licence.
                Click(d, "Import License...");
                Assert.Equal(LicenseCheck.GetLicenseStatus(), After<Label>(d, "Current Status:").Text);
                Assert.Contains("Licensee: Test User", Find<TextArea>(d).Text);
                Click(d, "Close");
            });
            Menu("Help", "License Product");

            Assert.StartsWith(ConfigHome, LicenseCheck.DefaultLicensePath);
            Assert.Equal(File.ReadAllText(file), File.ReadAllText(LicenseCheck.DefaultLicensePath));
            // After the dialog closes, a warning reports that the imported file is invalid or
            // expired.
            Assert.Contains("[MessageBox Warning] License Error: License file imported, but it appears invalid or expired. -> Ok", Shown);
            Assert.False(LicenseCheck.IsValidLicenseAvailable());
        }

        [Fact]
        public void AboutShowsNameVersionAndLogo()
        {
            OnDialog<AboutDialog>(d =>
            {
                Assert.Contains(d.Children.OfType<Label>(), l => l.Text == "KOALA");
                Assert.Contains(d.Children.OfType<Label>(), l => l.Text == "Version 1.0.9");
                Assert.NotNull(Find<ImageView>(d).Image);
                Assert.Equal("Copyright © 2025, Koala", Find<TextArea>(d).Text.Trim());
                Click(d, "Close");
            });
            Menu("Help", "About...");
            // The About dialog is also recorded in Shown with its title and type.
            Assert.Contains("[Dialog] About KOALA (AboutDialog)", Shown);
        }

        [Fact]
        public void AnalysisResultViewsAndExportsStopAtTheLicenceDialog()
        {
            foreach (var button in new[] { "Run Heat Transfer Analysis", "Thermal Gradient", "Heat Flux", "Vapor Diff.", "Export CSV Report", "Export IDF", "Export Figure" })
            {
                Platform.Shown.Clear();
                // CSV export asks for a path before the licence check, so a path is queued and two
                // entries are recorded instead of one.
                if (button == "Export CSV Report")
                    Platform.FileDialogAnswers.Enqueue(Path.Combine(TempDir, "report.csv"));
                // Each button must end at the licence dialog. Its handler is used up, so
                // DialogAnswers is empty afterwards.
                OnDialog<LicenseDialog>(d => Click(d, "Close"));
                Click(Form, button);
                Assert.Empty(Platform.DialogAnswers);
                Assert.Equal(button == "Export CSV Report" ? 2 : 1, Shown.Length);
                Assert.EndsWith("(LicenseDialog)", Shown[^1]);
            }
            // Nothing was written to the temporary folder, so the queued CSV path was never used
            // to create a file.
            Assert.Empty(Directory.GetFileSystemEntries(TempDir));
            // No simulation ran: the flag is unset, the simulated U-value shows "-", the thermal
            // view has no image, and the console never logged a start.
            Assert.False(Field<bool>(Form, "_isSimulationRun"));
            Assert.Equal("-", After<Label>(Form, "Sim. U-Value:").Text);
            Assert.Null(Field<ResizableImageView>(Form, "_thermalView").Image);
            Assert.DoesNotContain("Starting simulation", Find<TextArea>(Form).Text);
        }
    }
}
