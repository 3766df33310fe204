/*
 * Drives the plug-in's panel through its UI, reading both the widgets and the documents it stores
 * data in. `Host` supplies the panel, documents built by `Wall` (with or without layer
 * assignments), a shared solved grid with its log, and `Show`, which makes a document current. The
 * Eto platform alias supplies queued dialog and file-dialog answers. `OnDialog` registers what to
 * do in the next dialog before the click that opens it. Tests cover layer ordering and assignment,
 * voxel size, simulation, result views, baking, export, legend settings and per-document results;
 * the class is disposed after each test, which clears the session unit override.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using KOALAUI;
using KoalaRh;
using KoalaRh.Controls;
using KoalaSolver;
using Rhino;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;
using Xunit;
using Host = Koala.Tests.RhinoFixture;
using Platform = Eto.GtkSharp.Platform;

namespace Koala.Tests
{
    /// <summary>
    /// The plug-in's jobs through its own panel, on the host stand-in's documents and the headless
    /// Eto platform.
    /// </summary>
    [Collection("UI")]
    public class PluginTests : UiDriver, IDisposable
    {
        /// <summary>
        /// Each property searches the panel again on every use, so it returns whatever controls are
        /// current.
        /// </summary>
        private static KoalaResultControl Results => Find<KoalaResultControl>(Host.Panel);

        private static GridView LayerGrid => Find<GridView>(Find<KoalaLayerListControl>(Host.Panel));

        /// <summary>
        /// The layer names as the panel's rows show them, in displayed order.
        /// </summary>
        private static string[] Rows => Host.Panel.LayerData.Select(r => r.LayerName).ToArray();

        /// <summary>
        /// The layer order and assignments stored in the document, read back independently of the
        /// panel.
        /// </summary>
        private static string[] Stored(RhinoDoc doc) => KoalaDocumentData.Load(doc).Layers.Select(l => l.LayerName).ToArray();

        private static string Estimate => LabelAfter(Host.Panel, "Voxel Size");

        private static string LabelAfter(Container root, string label) =>
            root.Children.OfType<Label>().SkipWhile(l => !l.Text.StartsWith(label)).ElementAt(1).Text;

        /// <summary>
        /// The texts drawn in the most recent redraw of the document's views.
        /// </summary>
        private static string[] Texts(RhinoDoc doc) => doc.Views.LastDrawn.Texts.Select(t => t.Text.Text).ToArray();

        /// <summary>
        /// `First` throws if no menu item has that text, so a renamed item fails loudly.
        /// </summary>
        private static void ContextMenu(string item) => LayerGrid.ContextMenu.Items.First(i => i.Text == item).PerformClick();

        private static async Task<(VoxelGrid, RhinoDoc)> ShowResults()
        {
            // Every test awaits the same solved grid, so the simulation runs once for the
            // collection.
            var grid = await Host.Grid;
            var doc = Host.Show(Host.Wall(true));
            Host.Panel.SetResults(grid);
            return (grid, doc);
        }

        /// <summary>The plug-in sets the program's session units from each document; the main-window tests run on the saved ones.</summary>
        void IDisposable.Dispose()
        {
            // The private static override is cleared by reflection so that units taken from a
            // document here do not carry into later tests; the base cleanup then runs.
            typeof(UnitSettings).GetField("_sessionOverride", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            Dispose();
        }

        [Fact]
        public void PluginLoadsOnceAndTheKoalaCommandTogglesItsPanel()
        {
            var panel = Host.Panel;
            // Loading the assembly again must return the running instance rather than a second
            // plug-in.
            Assert.Same(KoalaRhPlugin.Instance, PlugIn.Load(typeof(KoalaRhPlugin).Assembly));
            Host.Show(Host.Wall(false));
            // The panel starts visible, so the first run of the command hides it and the second
            // shows it again.
            Assert.True(RhinoApp.RunScript("Koala", true));
            Assert.False(Panels.IsPanelVisible(KoalaPanel.PanelId));
            Assert.True(RhinoApp.RunScript("_Koala", true));
            Assert.True(Panels.IsPanelVisible(KoalaPanel.PanelId));
            Assert.Same(panel, Panels.GetPanel(KoalaPanel.PanelId));
        }

        [Fact]
        public void RefreshShowsTheDocumentsLiveLayers()
        {
            var doc = Host.Show(Host.Wall(false));
            Assert.Equal(new[] { "Brick", "Exterior Air", "Insulation", "Interior Air" }, Rows);
            doc.Layers.Add("Air Gap", System.Drawing.Color.White);
            // The panel keeps its old rows until the refresh button re-reads the document's
            // layers.
            doc.Layers.Delete(doc.Layers.Find("Brick", true), true);
            Click(Host.Panel, "↻");
            Assert.Equal(new[] { "Air Gap", "Exterior Air", "Insulation", "Interior Air" }, Rows);
        }

        [Fact]
        public void UpAndDownMoveTheSelectedLayerAndTheOrderIsStoredAndReadBack()
        {
            var doc = Host.Show(Host.Wall(false));
            LayerGrid.SelectRow(2);
            Click(Host.Panel, "▲");
            Click(Host.Panel, "▲");
            // Insulation reaches the top after two moves; the third shows that the top row stays
            // put.
            Click(Host.Panel, "▲");
            Assert.Equal(new[] { "Insulation", "Brick", "Exterior Air", "Interior Air" }, Rows);
            LayerGrid.SelectRow(1);
            Click(Host.Panel, "▼");
            var order = new[] { "Insulation", "Exterior Air", "Brick", "Interior Air" };
            // The order is checked in the document's stored data, not only in the grid.
            Assert.Equal(order, Stored(doc));
            Host.Show(Host.Wall(false));
            // Showing another document and then this one again makes the panel rebuild its rows
            // from the stored order.
            Host.Show(doc);
            Assert.Equal(order, Rows);
        }

        [Fact]
        public void DroppingARowOntoAnotherMovesItThere()
        {
            var doc = Host.Show(Host.Wall(false));
            var data = new DataObject();
            // The payload is the source row index, stored as text under the panel's own drag
            // format.
            data.SetString("0", "KoalaLayerIndex");
            // The drop point at y = 24 · 2 + 5 = 53 lands in the third row, so Brick moves from
            // index 0 to index 2.
            Raise(LayerGrid, "DragDrop", new DragEventArgs(LayerGrid, data, DragEffects.Move, new PointF(10, 24 * 2 + 5), Keys.None, MouseButtons.Primary));
            var order = new[] { "Exterior Air", "Insulation", "Brick", "Interior Air" };
            Assert.Equal(order, Rows);
            Assert.Equal(order, Stored(doc));
        }

        [Fact]
        public void MaterialAndBoundaryChosenInTheSelectionDialogAreStoredAndReadBack()
        {
            var doc = Host.Show(Host.Wall(false));
            // The handler only runs when the dialog opens, so it must be queued before the
            // double-click that opens it.
            OnDialog<UnifiedSelectionDialog>(d =>
            {
                Select<MaterialItem>(Find<GridView>(d), m => m.Name == "Brick Masonry");
                Click(d, "Select");
            });
            LayerGrid.SelectRow(0);
            DoubleClick(LayerGrid, Host.Panel.LayerData[0]);
            OnDialog<UnifiedSelectionDialog>(d =>
            {
                // Tab 1 holds the boundaries, and its grid is typed by boundary item.
                Find<TabControl>(d).SelectedIndex = 1;
                Select<BoundaryItem>(Find<GridView<BoundaryItem>>(d), b => b.Name == "Exterior");
                Click(d, "Select");
            });
            LayerGrid.SelectRow(1);
            // The menu entry opens the same dialog for row 1, answered by the second queued
            // handler.
            ContextMenu("Assign Material/Boundary...");

            var stored = KoalaDocumentData.Load(doc).Layers;
            Assert.Equal("Brick Masonry", stored[0].AssignedMaterial?.Name);
            Assert.True(stored[1].IsBoundary);
            Host.Show(Host.Wall(false));
            Host.Show(doc);
            Assert.Equal(new[] { "Material: Brick Masonry", "Boundary: Exterior", "-", "-" }, Host.Panel.LayerData.Select(r => r.AssignmentInfo));
            // The details text gives the boundary's temperature, surface resistance and humidity
            // with their units.
            Assert.Equal("-10.0 °C, R=0.04 m²K/W, RH=80%", Host.Panel.LayerData[1].Details);
        }

        [Fact]
        public void ClearAssignmentEmptiesTheRowAndItsStoredEntry()
        {
            var doc = Host.Show(Host.Wall(true));
            LayerGrid.SelectRow(0);
            ContextMenu("Clear Assignment");
            Assert.Equal("-", Host.Panel.LayerData[0].AssignmentInfo);
            var stored = KoalaDocumentData.Load(doc).Layers[0];
            Assert.False(stored.IsBoundary);
            Assert.Null(stored.AssignedBoundary);
            // Only the selected row is cleared; row 1's material stays.
            Assert.Equal("Material: Brick Masonry", Host.Panel.LayerData[1].AssignmentInfo);
        }

        [Fact]
        public void VoxelSizeIsShownInModelUnitsStoredInMetresAndGivesTheCellEstimate()
        {
            var doc = Host.Show(Host.Wall(true));
            var stepper = After<NumericStepper>(Host.Panel, "Voxel Size");
            // The stepper shows 20 in model units, the 0.02 m stored size in millimetres.
            Assert.Equal(20, stepper.Value, 6);
            // The estimate is the grid's cell count: 12 × 5 × 5 = 300.
            Assert.Equal("~300.0 voxels", Estimate);
            stepper.Value = 10;
            Assert.Equal(0.01, Host.Panel.VoxelSizeMeters, 9);
            Assert.Equal(0.01, KoalaDocumentData.Load(doc).VoxelSize, 9);
            // Halving the voxel edge multiplies the count by 2³, giving 300 × 8 = 2,400.
            Assert.Equal("~2.4k voxels", Estimate);
            // 300 mm across from -0.3 mm: in single precision 300.0000122 mm, still 30 voxels.
            doc.Objects.AddMesh(Mesh.CreateFromBox(new BoundingBox(new Point3d(0, -0.3, 0), new Point3d(100, 299.7, 100)), 1, 1, 1), new Rhino.DocObjects.ObjectAttributes { LayerIndex = doc.Layers.Find("Brick", true) });
            Click(Host.Panel, "↻");
            // The added mesh widens the bounding box, which the refresh picks up, and the estimate
            // triples to 7.2k.
            Assert.Equal("~7.2k voxels", Estimate);
            doc.ModelUnitSystem = UnitSystem.Centimeters;
            Assert.Equal("Voxel Size (Centimeters):", Find<Label>(Host.Panel, "Voxel Size (Centimeters):").Text);
            // Changing the document's units relabels the stepper and rescales its value: 10 mm is
            // 1 cm.
            Assert.Equal(1, stepper.Value, 6);
        }

        [Fact]
        public void SimulateStopsAtTheLicenceDialog()
        {
            Host.Show(Host.Wall(true));
            OnDialog<LicenseDialog>(d => Click(d, "Close"));
            Click(Host.Panel, "Simulate");
            // An empty answer queue shows the licence dialog opened and took its queued answer.
            Assert.Empty(Platform.DialogAnswers);
            Assert.False(Host.Panel.SimProgressBar.Visible || Find<Button>(Host.Panel, "✕").Visible);
            Assert.DoesNotContain("Starting simulation", Find<TextArea>(Host.Panel).Text);
            // The panel's private last grid stays null, so no simulation started.
            Assert.Null(Field<VoxelGrid>(Host.Panel, "_lastGrid"));
        }

        [Fact]
        public async Task TheRunnerSimulatesTheDocumentToAGridWithItsUValue()
        {
            var grid = await Host.Grid;
            // The solved document gives 12 × 5 × 5 voxels.
            Assert.Equal((12, 5, 5), (grid.Nx, grid.Ny, grid.Nz));
            // The hand value is 1 / (0.04 + 0.13 + 2.5 + 0.13) ≈ 0.357 W/m²K; the voxel result
            // only has to come within 0.02.
            Assert.Equal(1 / (0.04 + 0.1 / 0.77 + 0.1 / 0.04 + 0.13), grid.UValue, 0.02);
            Assert.Equal(0.01, grid.ContactArea, 9);
            // The log reports the U-value to three decimals and the 0.01 m² contact area.
            Assert.Contains(Host.GridLog, l => l.StartsWith($"U-Value: {grid.UValue:F3} W/m²K | Area: 0.0100 m²"));
            Assert.StartsWith("Simulation complete", Host.GridLog.Last());
        }

        [Fact]
        public async Task ACancelledRunStops()
        {
            var doc = Host.Show(Host.Wall(true));
            var log = new List<string>();
            // A token already cancelled must end the run with a cancellation exception and a last
            // log line saying so.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Host.Simulate(doc, new CancellationToken(true), log.Add));
            Assert.Equal("Simulation cancelled.", log.Last());
        }

        [Fact]
        public async Task EachResultViewDrawsTheSliceWithItsLegend()
        {
            var (grid, doc) = await ShowResults();
            // Each view button is paired with one legend text it must draw; Geometry shows a
            // material name, and Thermal shows the grid's U-value.
            foreach (var (button, label) in new[] { ("Geometry", "Brick Masonry"), ("Flux", "Heat Flux [W/m²]"), ("RH", "RH [%]"), ("Thermal", $"U-Value: {grid.UValue:F3} W/m²K") })
            {
                Click(Results, button);
                // Two false-colour meshes are drawn per view, in all four modes.
                Assert.Equal(2, doc.Views.LastDrawn.FalseColorMeshes.Count);
                Assert.Contains(label, Texts(doc));
            }
        }

        [Fact]
        public async Task PlanesAndTheSliderPlaceTheDrawnSlice()
        {
            var (grid, doc) = await ShowResults();
            var plane = Find<DropDown>(Results);
            var slider = Find<Slider>(Results);
            // Each dropdown entry is paired with the grid axis it slices along; the slider's top
            // value is that axis's voxel count less one.
            foreach (var (index, max) in new[] { (1, grid.Ny - 1), (2, grid.Nx - 1), (0, grid.Nz - 1) })
            {
                plane.SelectedIndex = index;
                slider.Value = 3;
                Assert.Equal(max, slider.MaxValue);
                var box = doc.Views.LastDrawn.FalseColorMeshes[0].GetBoundingBox(true);
                double[] min = { box.Min.X, box.Min.Y, box.Min.Z }, size = { box.Diagonal.X, box.Diagonal.Y, box.Diagonal.Z };
                double[] origin = { grid.MinX, grid.MinY, grid.MinZ };
                // The entry index maps to the axis as 2 − index: 0 cuts across Z, 1 across Y and 2
                // across X.
                int axis = 2 - index;
                Assert.Equal(0, size[axis], 3);
                // The slice is flat along its axis and sits at the grid origin in millimetres plus
                // 3 voxels of 20 mm, 60 mm above it.
                Assert.Equal(1000 * origin[axis] + 3 * 20, min[axis], 3);
            }
        }

        [Fact]
        public async Task TheThreeDToggleHidesAndShowsTheSlice()
        {
            var (_, doc) = await ShowResults();
            Click(Results, "👁️");
            // The eye button hides the live slice, and the cross button shows it again.
            Assert.Empty(doc.Views.LastDrawn.FalseColorMeshes);
            Click(Results, "❌");
            Assert.Equal(2, doc.Views.LastDrawn.FalseColorMeshes.Count);
        }

        [Fact]
        public async Task BakeSliceAddsTheSliceAndItsLegendToTheDocument()
        {
            var (_, doc) = await ShowResults();
            Click(Results, "👁️");
            Click(Results, "🍳");
            var baked = doc.Objects.FindByLayer(doc.Layers.FindName("KoalaSlice"));
            // The baked mesh's name carries the Z plane and the current slice index.
            Assert.Contains(baked, o => o.Attributes.Name.StartsWith($"Koala_Slice_Z_{Results.SliceIndex}_") && o.Geometry is Mesh);
            Assert.Contains(baked, o => o.Geometry is TextEntity t && t.PlainText == "Temp. [°C]");
            doc.Views.Redraw();
            // While hidden, the live slice stays out of the redraw, so only the baked objects
            // remain.
            Assert.Empty(doc.Views.LastDrawn.FalseColorMeshes);
            // Shows the live slice again so the panel is left in its normal state.
            Click(Results, "❌");
        }

        [Fact]
        public async Task BakePointsAddsOneCloudPerQuantityInModelUnits()
        {
            var (grid, doc) = await ShowResults();
            Click(Results, "🎲");
            var parent = doc.Layers.FindName("KoalaResult");
            foreach (var name in new[] { "Material", "Temperature", "Flux", "Vapor" })
            {
                var layer = doc.Layers.FindName(name);
                Assert.Equal(parent.Id, layer.ParentLayerId);
                // Each quantity gets one point cloud on its own layer under the parent layer, with
                // one point per voxel: 300.
                var cloud = Assert.IsType<PointCloud>(Assert.Single(doc.Objects.FindByLayer(layer)).Geometry);
                Assert.Equal(300, cloud.Count);
                // X starts at −10 in model units, matching the grid's origin.
                Assert.Equal(-10, cloud.GetBoundingBox(true).Min.X, 6);
            }
            // The confirmation message box is recorded with the button that answered it.
            Assert.Contains("[MessageBox Information] Koala Bake: Baked 300 voxels to Rhino. -> Ok", Shown);
        }

        [Fact]
        public async Task TheSliceExportDialogWritesPngPdfAndSvg()
        {
            await ShowResults();
            // Each extension is paired with the start of its file: the PNG signature, the PDF
            // header or the XML declaration.
            var heads = new Dictionary<string, string> { [".png"] = "\x89PNG", [".pdf"] = "%PDF", [".svg"] = "<?xml" };
            foreach (var ext in heads.Keys)
            {
                // The save-file dialog's answer is queued before the click that asks for it.
                Platform.FileDialogAnswers.Enqueue(Path.Combine(TempDir, "slice" + ext));
                OnDialog<KoalaPlotPreviewDialog>(d =>
                {
                    Assert.NotNull(Find<ImageView>(d).Image);
                    Click(d, "Save Image...");
                });
                Click(Results, "🖼️");
                // Latin-1 keeps the PNG signature byte as one character, so the first line can be
                // compared as text.
                using var file = new StreamReader(Path.Combine(TempDir, "slice" + ext), System.Text.Encoding.Latin1);
                Assert.StartsWith(heads[ext], file.ReadLine());
            }
        }

        [Fact]
        public async Task PsiChiCalculatorStartsFromTheGridsCoupling()
        {
            var (grid, _) = await ShowResults();
            OnDialog<KoalaPsiChiCalculatorDialog>(d =>
            {
                // The starting coupling is the grid's U-value times its contact area.
                double l3d = grid.UValue * grid.ContactArea;
                Assert.Equal($"{l3d:F4} W/K", LabelAfter(d, "L3D/L2D"));
                After<NumericStepper>(d, "Clear Field U-Value").Value = 0.1;
                After<NumericStepper>(d, "Length L1").Value = 0.02;
                // With clear-field U = 0.1 and length 0.02, the dialog subtracts 0.1 × 0.02 =
                // 0.002 from the coupling.
                Assert.Equal($"Ψ = {l3d - 0.002:F4} W/(m·K)", Find<Label>(d, $"Ψ = {l3d - 0.002:F4} W/(m·K)").Text);
                Find<RadioButton>(d, "Point Bridge (χ)").Checked = true;
                // Point-bridge mode gives the same difference, in W/K.
                Assert.Equal($"χ = {l3d - 0.002:F4} W/K", Find<Label>(d, $"χ = {l3d - 0.002:F4} W/K").Text);
            });
            Click(Results, "📐");
            Assert.Empty(Platform.DialogAnswers);
        }

        [Fact]
        public async Task LegendSettingsAreSavedWithTheDocumentAndUsedWhenItIsShownAgain()
        {
            var (_, doc) = await ShowResults();
            var drawn = Texts(doc);
            // Cancel must discard the changed tick count, so the drawn texts stay the same.
            OnDialog<LegendSettingsDialog>(d => { After<NumericStepper>(d, "Tick Count").Value = 10; Click(d, "Cancel"); });
            Click(Results, "⚙️");
            Assert.Equal(drawn, Texts(doc));
            OnDialog<LegendSettingsDialog>(d =>
            {
                var ramp = After<DropDown>(d, "Color Ramp");
                ramp.SelectedIndex = ramp.Items.IndexOf(ramp.Items.First(i => i.Text == "Magma"));
                foreach (var stepper in d.Children.OfType<NumericStepper>().Take(10))
                    stepper.Value = stepper.MaxValue;
                // Reset sets the ten size values back to defaults but keeps the chosen ramp, as
                // the checks below show.
                Click(d, "Reset to Defaults");
                Click(d, "Apply");
            });
            Click(Results, "⚙️");
            // Applying again without changes must keep what was saved.
            OnDialog<LegendSettingsDialog>(d => Click(d, "Apply"));
            Click(Results, "⚙️");
            Assert.Equal(Colormap.Magma, KoalaDocumentData.Load(doc).LegendSettings.ColorMap);
            // The ten size values in the order of the dialog's first ten steppers, compared
            // against a fresh configuration's defaults.
            double[] Sizes(LegendConfiguration l) => new[] { l.Margin, l.BarWidth, l.BarHeight, l.TextSize, l.LabelSpacing, l.TickSize, l.TickCount, l.RulerTextSize, l.RulerTickSize, l.RulerOffset };
            Assert.Equal(Sizes(new LegendConfiguration()), Sizes(KoalaDocumentData.Load(doc).LegendSettings));
            Host.Show(Host.Wall(true));
            Host.Show(doc);
            var magma = ColorMapper.GetColor(0, 0, 1, Colormap.Magma);
            // Reshowing the document reads the stored legend settings back, so mesh 1 is coloured
            // from the low end of the Magma ramp.
            Assert.Equal(System.Drawing.Color.FromArgb(magma.Red, magma.Green, magma.Blue), doc.Views.LastDrawn.FalseColorMeshes[1].VertexColors[0]);
        }

        [Fact]
        public async Task SavedKvoxLoadsIntoAnotherDocumentsPanel()
        {
            var (grid, _) = await ShowResults();
            string path = Path.Combine(TempDir, "wall.kvox");
            Platform.FileDialogAnswers.Enqueue(path);
            Click(Results, "💾");
            var other = Host.Show(Host.Wall(false));
            // A newly shown document starts with no result meshes.
            Assert.Empty(other.Views.LastDrawn.FalseColorMeshes);
            Platform.FileDialogAnswers.Enqueue(path);
            Click(Results, "📂");
            Host.Show(Host.Wall(false));
            // Loaded results belong to the document that was current at load time and are drawn
            // again when it is shown.
            Host.Show(other);
            Assert.Contains($"U-Value: {grid.UValue:F3} W/m²K", Texts(other));
        }

        [Fact]
        public async Task SwitchingDocumentsKeepsEachOnesResults()
        {
            var (_, doc) = await ShowResults();
            Click(Results, "Flux");
            Find<Slider>(Results).Value = 1;
            var other = Host.Show(Host.Wall(true));
            Assert.Empty(other.Views.LastDrawn.FalseColorMeshes);
            Host.Show(doc);
            // The view mode and slice index are restored per document.
            Assert.Equal((VisualizationType.Flux, 1), (Results.CurrentVizMode, Results.SliceIndex));
            Assert.Contains("Heat Flux [W/m²]", Texts(doc));
        }
    }
}
