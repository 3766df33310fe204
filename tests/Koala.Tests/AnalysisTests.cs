/*
 * Checks the solver's numbers against hand calculations and physical bounds. Each case builds a
 * small Construction from the helpers below, meshes and solves it through Run, and then compares
 * the FEM U-value, the Glaser humidity result, the ISO 13786 periodic response, the IDF export or
 * the CSV report. Wall fixes a 0.6 m unit length, 5 mm target elements and surface resistances of
 * 0.13 and 0.04, so every expected value here rests on those settings unless a test changes them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using KoalaSolver;
using Xunit;

namespace Koala.Tests
{
    public class AnalysisTests
    {
        /// <summary>
        /// The mu and rho defaults of 10 and 1000 keep heat-only tests short. The vapour tests pass
        /// mu explicitly, and the massless ISO test passes rho.
        /// </summary>
        private static Material Mat(string name, double lambda, double mu = 10, double rho = 1000) =>
            new Material(name, lambda, rho, 1000, "#808080", name, HatchStyle.Solid, mu);

        /// <summary>
        /// Layers are given in construction order. The first one is on the exterior side, as the
        /// vapour-tight test depends on.
        /// </summary>
        private static Construction Wall(params Layer[] layers) =>
            new Construction { UnitLength = 0.6, TargetElementSize = 0.005, Rsi = 0.13, Rse = 0.04, Layers = new List<Layer>(layers) };

        /// <summary>
        /// Discretize has to run before Solve, because Solve works on the nodes and elements that
        /// Discretize produced. The U-value and any node temperatures read later come from that
        /// solved mesh.
        /// </summary>
        private static (double U, List<Node> Nodes, List<Element> Elements) Run(Construction c)
        {
            Solver.Discretize(c, out var nodes, out var elements);
            Solver.Solve(c, nodes, elements);
            return (Solver.CalculateFemUValue(c, nodes), nodes, elements);
        }

        /// <summary>
        /// A 0.05 m stud plus a 0.55 m gap spans exactly the 0.6 m unit length of Wall. The 0.14 m
        /// layer uses insulation as the base material and the given stud material.
        /// </summary>
        private static Layer Studs(Material stud) => new InhomogeneousLayer(0.14, Mat("ins", 0.04), stud, 0.05, 0.55, 0.3);

        [Fact]
        public void HomogeneousWallFemUValueIsOneOverTotalResistance()
        {
            // The 0.2 mm foil is far thinner than the 5 mm target element, so this checks that a
            // very thin layer still adds its resistance.
            var c = Wall(new HomogeneousLayer(0.2, Mat("a", 0.8)), new HomogeneousLayer(0.0002, Mat("foil", 0.3)), new HomogeneousLayer(0.1, Mat("b", 0.04)));
            // Worked value: 0.13 + 0.25 + 0.000667 + 2.5 + 0.04 = 2.9207 m²K/W, so U ≈ 0.3424
            // W/m²K. The check below allows 1 % either way.
            double expected = 1 / (0.13 + 0.2 / 0.8 + 0.0002 / 0.3 + 0.1 / 0.04 + 0.04);
            Assert.Equal(expected, Run(c).U, expected * 0.01);
        }

        [Fact]
        public void StudWallLiesBetweenItsMaterialsAndIsSteadyUnderRefinement()
        {
            var osb = new HomogeneousLayer(0.015, Mat("osb", 0.13));
            double coarse = Run(Wall(osb, Studs(Mat("timber", 0.13)))).U;
            var fine = Wall(osb, Studs(Mat("timber", 0.13)));
            // Halving the target element size to 2.5 mm refines the mesh. A U-value that changes
            // by less than 2 % shows the result has converged.
            fine.TargetElementSize /= 2;

            // The bounds come from filling the whole layer with insulation (lowest U) or with
            // timber (highest U).
            Assert.InRange(coarse, Run(Wall(osb, new HomogeneousLayer(0.14, Mat("ins", 0.04)))).U, Run(Wall(osb, new HomogeneousLayer(0.14, Mat("timber", 0.13)))).U);
            Assert.InRange(Run(fine).U / coarse, 0.98, 1.02);
        }

        [Fact]
        public void SteelProfileLayerConductsMoreThanTimberStuds()
        {
            // A steel C-profile in the same 0.05/0.55 layout as the timber studs must give a
            // U-value more than 20 % higher.
            var steel = new ProfileStudLayer(0.14, Mat("ins", 0.04), Material.Steel, Mat("ins", 0.04), StudProfileType.C, 0.05, 0.55, 0.001, 0.001, 0.3);
            var gypsum = new HomogeneousLayer(0.0125, Mat("gypsum", 0.25));
            Assert.True(Run(Wall(gypsum, steel)).U > Run(Wall(gypsum, Studs(Mat("timber", 0.13)))).U * 1.2);
        }

        [Fact]
        public void GlaserInteriorSurfaceRhMatchesTheHandCalculation()
        {
            // Rsi 0.13, 0.2 m at λ 0.5, Rse 0.04; 20 °C / 50 % in, −10 °C / 80 % out.
            // θsi = 20 − 30·0.13/0.57 = 13.158 °C; p = 0.5·2337.0 Pa; psat(θsi) = 1512.5 Pa → 77.26 %.
            var c = Wall(new HomogeneousLayer(0.2, Mat("wall", 0.5)));
            var (_, nodes, elements) = Run(c);
            // The solved node temperatures are passed in, so the humidity result uses the FEM
            // temperature field.
            var result = Glaser2D.Calculate(c, nodes, elements, nodes.Select(n => n.Temperature).ToArray());

            // The nodes with the largest Y are taken as the interior surface. Every one of them
            // must show the hand-calculated humidity within 0.02 percentage points.
            double top = nodes.Max(n => n.Y);
            foreach (var n in nodes.Where(n => n.Y == top))
                Assert.Equal(77.26, result.RelativeHumidity[n.Id], 0.02);
            Assert.False(result.HasCondensation);
        }

        [Fact]
        public void VapourTightExteriorLayerInWinterCondenses()
        {
            var c = Wall(new HomogeneousLayer(0.003, Mat("bitumen", 0.23, 50000)), new HomogeneousLayer(0.15, Mat("wool", 0.035, 1)),
                new HomogeneousLayer(0.0125, Mat("gypsum", 0.25, 10)));
            var (_, nodes, elements) = Run(c);
            // No temperatures are passed here (null), and the bitumen layer on the exterior side
            // (mu 50000) must still produce condensation in the winter defaults.
            Assert.True(Glaser2D.Calculate(c, nodes, elements, null).HasCondensation);
        }

        [Fact]
        public void Iso13786MasslessLayerPassesTheSwingStraightThrough()
        {
            // A density of 0.001 makes the layer practically massless, so the outside swing should
            // reach the inside undamped.
            var c = Wall(new HomogeneousLayer(0.1, Mat("light", 0.04, rho: 0.001)));
            var r = Iso13786Calculator.Calculate(c, 0.13, 0.04, 24);
            Assert.Equal(1.0, r.DecrementFactor, 1e-3);
            // A zero shift may come out just below the 24 h period instead of just above 0, so
            // both ends are accepted.
            Assert.True(r.TimeShiftPeriodic < 0.01 || r.TimeShiftPeriodic > 23.99);
        }

        [Fact]
        public void Iso13786ConcreteDampsAndDelaysTheSwing()
        {
            var c = Wall(new HomogeneousLayer(0.3, MaterialLibrary.Get("concrete")));
            var r = Iso13786Calculator.Calculate(c, 0.13, 0.04, 24);
            // A 0.3 m concrete layer must cut the amplitude to between 5 % and 50 % and delay it
            // by 5 to 12 hours.
            Assert.InRange(r.DecrementFactor, 0.05, 0.5);
            Assert.InRange(r.TimeShiftPeriodic, 5, 12);
        }

        [Fact]
        public void IdfListsLayersOutsideInAndMatchesTheSimulatedU()
        {
            var c = ConstructionExamples.GetMetricTimberFrameWall(0.625, 1);
            // The test expects the layer resistances plus Rsi and Rse to add up to 1/0.2 = 5
            // m²K/W. The second argument therefore acts as the U-value the exported layers
            // reproduce.
            string idf = IdfExporter.ToIdf(c, 0.2);

            // Field takes the value just before the comma or semicolon that precedes the given "!-
            // comment" annotation. Name takes the text before ", !- Name".
            double Field(string block, string comment) => double.Parse(Regex.Match(block, @"([^\s,;]+)[,;]\s*!- " + Regex.Escape(comment)).Groups[1].Value, CultureInfo.InvariantCulture);
            string Name(string block) => Regex.Match(block, @"^\s*(.+?),\s*!- Name", RegexOptions.Multiline).Groups[1].Value;
            // Splitting on the object keywords leaves a preamble in block 0. The next
            // c.Layers.Count blocks are the Material objects, and the last block is the
            // Construction object.
            var blocks = idf.Split(new[] { "\nMaterial,", "\nConstruction," }, StringSplitOptions.None);
            var materials = blocks.Skip(1).Take(c.Layers.Count).ToList();
            // Lines annotated "Outside Layer" or "Layer N" give the construction's layer names in
            // the order they are listed.
            var listed = Regex.Matches(blocks.Last(), @"^\s*(.+?)[,;]\s*!- (Outside )?Layer", RegexOptions.Multiline).Select(m => m.Groups[1].Value);

            // The listing must follow the material blocks exactly. Render must come first
            // (outside) and gypsum last (inside).
            Assert.Equal(materials.Select(Name), listed);
            Assert.Contains("Render", listed.First());
            Assert.Contains("Gypsum", listed.Last());
            double r = c.Rsi + c.Rse + materials.Sum(b => Field(b, "Thickness {m}") / Field(b, "Conductivity {W/m-K}"));
            Assert.Equal(0.2, 1 / r, 6);
        }

        [Fact]
        public void CsvReportHoldsBothUValuesInIpUnitsAndARowPerNode()
        {
            var c = ConstructionExamples.GetDefaultConstruction();
            // A 2 cm mesh keeps the per-node section of the report small.
            c.TargetElementSize = 0.02;
            var (u, nodes, elements) = Run(c);
            string path = Path.GetTempFileName();
            // The final argument selects IP units, as the conversions below show.
            Solver.GenerateCsvReport(c, nodes, elements, path, true);
            var lines = File.ReadAllLines(path);
            File.Delete(path);

            // Each summary line keeps its number in its last comma-separated field.
            double Value(string start) => double.Parse(lines.First(l => l.StartsWith(start)).Split(',').Last(), CultureInfo.InvariantCulture);
            // 5.678263 is the factor from W/(m²·K) to Btu/(h·ft²·°F), so both U-values must be
            // printed in IP units.
            Assert.Equal(c.CalculateUValue() / 5.678263, Value("Estimated U-value"), 1e-6);
            Assert.Equal(u / 5.678263, Value("Simulated U-value"), 1e-6);
            int header = Array.FindIndex(lines, l => l.StartsWith("Node,"));
            // Every non-empty line after the "Node," header row must be one node, so the count
            // matches the mesh exactly.
            Assert.Equal(nodes.Count, lines.Skip(header + 1).Count(l => l.Length > 0));
        }

        [Fact]
        public void VentedCavityBoundarySlotGivesAUValueCloseToTheEstimate()
        {
            var c = ConstructionExamples.GetCZ6AVentedRoof(0.6096, 2);
            // The vented cavity is modelled as a boundary slot, and the simulated U must stay
            // within 5 % of the layer-sum estimate.
            Assert.InRange(Run(c).U / c.CalculateUValue(), 0.95, 1.05);
        }
    }
}
