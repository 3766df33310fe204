/*
 * Checks the construction model against hand calculations and file round trips. U-values come from
 * `CalculateUValue` on layer stacks: homogeneous layers, mixed stud bays, and a boundary slot that
 * cuts off the layers outside it. Saving with `Save` and reading back with `Load` must keep every
 * layer kind and its settings. Stud-profile geometry is checked through `StudProfileHelper`, and
 * the menu examples are checked for unique names, bay width and plausible U-values.
 */
using System.Collections.Generic;
using System.IO;
using KoalaSolver;
using KoalaSolver.Serialization;
using Xunit;

namespace Koala.Tests
{
    public class ModelTests
    {
        /// <summary>
        /// Builds a test material where only the name and conductivity vary; every other argument
        /// is the same for each material made here.
        /// </summary>
        private static Material Mat(string name, double lambda) => new Material(name, lambda, 1000, 1000, "#808080", name, HatchStyle.Solid, 10);

        [Fact]
        public void HomogeneousWallUValueIsOneOverTotalResistance()
        {
            // Layer resistances are thickness over conductivity: 0.13 + 0.25 + 2.5 + 0.04 = 2.92
            // m²K/W, so U ≈ 0.342 W/m²K.
            var c = new Construction { UnitLength = 1.0, Rsi = 0.13, Rse = 0.04 };
            c.Layers.Add(new HomogeneousLayer(0.2, Mat("a", 0.8)));
            c.Layers.Add(new HomogeneousLayer(0.1, Mat("b", 0.04)));

            Assert.Equal(1.0 / (0.13 + 0.2 / 0.8 + 0.1 / 0.04 + 0.04), c.CalculateUValue(), 9);
        }

        [Fact]
        public void StudWallUValueIsParallelPathsByHand()
        {
            // 0.6 m period: 0.05 m timber stud, 0.55 m insulation; one bay, stud starting mid-bay.
            var c = new Construction { UnitLength = 0.6, Rsi = 0.13, Rse = 0.04 };
            c.Layers.Add(new HomogeneousLayer(0.015, Mat("osb", 0.13)));
            // The stud layer takes the infill, the stud material, the stud width 0.05, the infill
            // width 0.55 and the start offset 0.3.
            c.Layers.Add(new InhomogeneousLayer(0.14, Mat("ins", 0.04), Mat("timber", 0.13), 0.05, 0.55, 0.3));

            // Each path runs through every layer and both surface resistances; the sheathing lies
            // on both paths.
            double rStud = 0.13 + 0.015 / 0.13 + 0.14 / 0.13 + 0.04;
            double rIns = 0.13 + 0.015 / 0.13 + 0.14 / 0.04 + 0.04;
            // The two path conductances are weighted by their widths over the 0.6 m period:
            // (0.0367 + 0.1453) / 0.6 ≈ 0.303 W/m²K.
            double expected = (0.05 / rStud + 0.55 / rIns) / 0.6;
            Assert.Equal(expected, c.CalculateUValue(), 9);
        }

        [Fact]
        public void ExteriorBoundarySlotReplacesTheLayersOutsideIt()
        {
            var vent = new BoundaryCondition("Vent", -10, 0.13, 80, "#9FC5E8") { Zone = BoundaryZone.Exterior };
            var c = new Construction { UnitLength = 1.0, Rsi = 0.10, Rse = 0.04 };
            c.Layers.Add(new HomogeneousLayer(0.02, Mat("deck", 0.13)));
            // The boundary slot stands for a ventilated cavity on the exterior side of the
            // insulation.
            c.Layers.Add(new HomogeneousLayer(0.05, new KoalaSolver.MaterialSlot(vent)));
            c.Layers.Add(new HomogeneousLayer(0.2, Mat("ins", 0.04)));

            // Only the insulation counts: the slot's surface resistance of 0.13 takes the place of
            // Rse = 0.04, and the deck and the slot's own 0.05 m drop out, so U = 1 / 5.23 ≈
            // 0.191.
            Assert.Equal(1.0 / (0.13 + 0.2 / 0.04 + 0.10), c.CalculateUValue(), 9);
        }

        [Fact]
        public void ConstructionWithEveryLayerKindSurvivesSaveAndLoad()
        {
            var vent = new BoundaryCondition("Vent", -5, 0.13, 85, "#9FC5E8") { Zone = BoundaryZone.Exterior, Description = "cavity" };
            var c = new Construction { Name = "All kinds", UnitLength = 1.2, TargetElementSize = 0.004, IndoorRelativeHumidity = 55 };
            c.Layers.Add(new HomogeneousLayer(0.1, Material.Brick));
            // A boundary used as the base slot of a mixed layer checks that a slot holding a
            // boundary, not a material, is written and read back.
            c.Layers.Add(new InhomogeneousLayer(0.05, new KoalaSolver.MaterialSlot(vent), Material.Timber, 0.04, 0.56, 0.1));
            c.Layers.Add(new ProfileStudLayer(0.14, Material.MineralWool, Material.Steel, Material.Insulation, StudProfileType.C, 0.05, 0.55, 0.002, 0.001, 0.2)
            {
                Rotation = ProfileRotation.R90, FlipX = true
            });
            // `GetTempFileName` creates an empty file, which `Save` then fills; the file is
            // deleted before the assertions run, so a failing check leaves nothing behind.
            string path = Path.GetTempFileName();
            c.Save(path);
            var back = Construction.Load(path);
            File.Delete(path);

            Assert.Equal("All kinds", back.Name);
            Assert.Equal(0.004, back.TargetElementSize);
            Assert.Equal(55, back.IndoorRelativeHumidity);
            Assert.Equal(Material.Brick, Assert.IsType<HomogeneousLayer>(back.Layers[0]).BaseMaterial);
            var mix = Assert.IsType<InhomogeneousLayer>(back.Layers[1]);
            Assert.True(mix.BaseSlot.IsBoundary);
            Assert.Equal(BoundaryZone.Exterior, mix.BaseSlot.Boundary.Zone);
            Assert.Equal(0.13, mix.BaseSlot.Boundary.SurfaceResistance);
            Assert.Equal("cavity", mix.BaseSlot.Boundary.Description);
            Assert.Equal(Material.Timber, mix.SecondaryMaterial);
            Assert.Equal(0.1, mix.StartOffset);
            var prof = Assert.IsType<ProfileStudLayer>(back.Layers[2]);
            Assert.Equal(Material.Insulation, prof.InfillSlot.Material);
            Assert.Equal(ProfileRotation.R90, prof.Rotation);
            Assert.True(prof.FlipX);
            Assert.Equal(0.001, prof.WebThickness);
            // Beyond the stored fields, the reloaded construction must give the same U-value to 12
            // digits.
            Assert.Equal(c.CalculateUValue(), back.CalculateUValue(), 12);
        }

        [Fact]
        public void MaterialListSurvivesKoalaJsonFile()
        {
            var list = MaterialLibrary.DefaultMaterials;
            string path = Path.GetTempFileName();
            // The list is written with a type tag and a number, then read back as a plain
            // `List<Material>`.
            KoalaJson.SaveToFile(path, "KoalaMaterialLibrary", 1, list);
            var back = KoalaJson.LoadFromFile<List<Material>>(path);
            File.Delete(path);

            // This compares the lists item by item, so it relies on `Material`'s own equality.
            Assert.Equal(list, back);
        }

        [Fact]
        public void ProfileAreaFractionOfCProfileMatchesItsDimensions()
        {
            // Box 0.05 wide × 0.15 deep: two 0.05 × 0.002 flanges and a 0.001 × 0.146 web.
            double expected = (2 * 0.05 * 0.002 + 0.001 * 0.146) / (0.05 * 0.15);
            // The arguments are depth 0.15, width 0.05, flange thickness 0.002 and web thickness
            // 0.001.
            Assert.Equal(expected, StudProfileHelper.CalculateProfileAreaFraction(StudProfileType.C, 0.15, 0.05, 0.002, 0.001), 12);
        }

        [Fact]
        public void ProfileShapesFollowRotationAndFlips()
        {
            // An L on a unit box: flange along the bottom, web up the left side.
            bool At(double x, double y, ProfileRotation r, bool fx = false, bool fy = false) =>
                StudProfileHelper.IsProfileAt(StudProfileType.L, x, y, 1, 1, 0.1, 0.1, r, fx, fy);

            Assert.True(At(0.5, 0.05, ProfileRotation.R0));
            Assert.True(At(0.05, 0.5, ProfileRotation.R0));
            Assert.False(At(0.95, 0.95, ProfileRotation.R0));
            // A horizontal flip moves the web to the right side, and a vertical flip moves the
            // flange to the top.
            Assert.True(At(0.95, 0.5, ProfileRotation.R0, fx: true));
            Assert.True(At(0.5, 0.95, ProfileRotation.R0, fy: true));
            // A half turn puts the corner at the top right, so the bottom-left point falls
            // outside.
            Assert.True(At(0.95, 0.95, ProfileRotation.R180));
            Assert.False(At(0.05, 0.05, ProfileRotation.R180));
            // Turned a quarter, the corner moves from the bottom left to one neighbouring corner.
            Assert.NotEqual(At(0.05, 0.95, ProfileRotation.R90), At(0.95, 0.05, ProfileRotation.R90));
        }

        /// <summary>The twelve examples of the main window's File > Examples menu.</summary>
        internal static Construction[] MenuExamples() => new[]
        {
            ConstructionExamples.GetUSFramingWall("2x6", 0.4064, 2), ConstructionExamples.GetUSFramingWall("2x8", 0.4064, 2),
            ConstructionExamples.GetUSFramingWall("2x6", 0.6096, 2), ConstructionExamples.GetUSFramingWall("2x8", 0.6096, 2),
            ConstructionExamples.GetCZ6AUnventedRoof(0.4064, 2), ConstructionExamples.GetCZ6AUnventedRoof(0.6096, 2),
            ConstructionExamples.GetCZ6AVentedRoof(0.4064, 2), ConstructionExamples.GetCZ6AVentedRoof(0.6096, 2),
            ConstructionExamples.GetMetricTimberFrameWall(0.625, 2), ConstructionExamples.GetMetricTimberRoof(0.625, 2),
            ConstructionExamples.GetMetricMasonryWall(), ConstructionExamples.GetMetricConcreteSlabFloor()
        };

        [Fact]
        public void EveryExampleHasItsOwnNameAndBaysSetItsWidth()
        {
            // The default construction joins the twelve menu examples, so its name must also be
            // unique.
            var all = new List<Construction>(MenuExamples()) { ConstructionExamples.GetDefaultConstruction() };
            // The names are unique only if the set of names is as large as the list.
            Assert.Equal(all.Count, new HashSet<string>(all.ConvertAll(c => c.Name)).Count);
            // Element 2 is built with spacing 0.6096 and 2 bays, so its unit length is spacing
            // times bays.
            Assert.Equal(0.6096 * 2, all[2].UnitLength, 9);
            Assert.All(all, c => Assert.InRange(c.CalculateUValue(), 0.1, 1.0));
            // Element 6 is the vented roof, which must hold a layer whose base slot is a boundary.
            Assert.Contains(all[6].Layers, l => l.BaseSlot.IsBoundary);
        }
    }
}
