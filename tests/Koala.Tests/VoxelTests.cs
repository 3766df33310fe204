/*
 * Tests of the voxel solver: closed box meshes wrapped in volumes with a material or a boundary
 * are voxelised at 10 mm cells, then solved for temperature, U-value and Glaser humidity in that
 * order. The results are checked against hand values for a one-dimensional slab, overlap priority,
 * slice array shapes, a save and load round trip, cancellation and PNG export. SlabGrid builds the
 * shared case along X, and Solved runs the three solver steps on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using KoalaSolver;
using Xunit;

namespace Koala.Tests
{
    public class VoxelTests
    {
        /// <summary>
        /// Its second argument is the λ the U-value check divides by: 0.2 m / 0.5 gives 0.4 m²K/W.
        /// </summary>
        private static readonly Material Slab = new Material("slab", 0.5, 1000, 1000, "#808080", "slab", HatchStyle.Solid, 10);

        /// <summary>A closed box of 12 triangles.</summary>
        private static MeshGroup Box(double x0, double y0, double z0, double x1, double y1, double z1)
        {
            var g = new MeshGroup { Name = "box" };
            // P picks a corner from the bits of c: bit 0 chooses x1 over x0, bit 1 chooses y1 and
            // bit 2 chooses z1, so c = 5 is (x1, y0, z1).
            Vector3 P(int c) => new Vector3((c & 1) == 0 ? x0 : x1, (c & 2) == 0 ? y0 : y1, (c & 4) == 0 ? z0 : z1);
            // Each entry lists the four corners of one face in order around it; 0, 2, 3, 1 is the
            // z0 face and 4, 5, 7, 6 the z1 face.
            int[][] quads = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
            foreach (var q in quads)
                foreach (var (a, b, c) in new[] { (q[0], q[1], q[2]), (q[0], q[2], q[3]) })
                {
                    // Each quad is split into the triangles (0, 1, 2) and (0, 2, 3), which gives
                    // two per face and twelve in all.
                    g.Faces.Add(new MeshFace { V1 = P(a), V2 = P(b), V3 = P(c) });
                    // Bounds grow with every vertex, so the group's bounds end up equal to the
                    // box.
                    g.UpdateBounds(P(a)); g.UpdateBounds(P(b)); g.UpdateBounds(P(c));
                }
            return g;
        }

        /// <summary>
        /// The zone's name doubles as the boundary's name.
        /// </summary>
        private static BoundaryCondition Bc(double t, double rs, double rh, BoundaryZone zone) =>
            new BoundaryCondition(zone.ToString(), t, rs, rh, "#6FA8DC") { Zone = zone };

        /// <summary>0.2 m of λ 0.5 along X between an exterior (x &lt; 0.02) and an interior boundary; 0.1 × 0.05 m.</summary>
        private static VoxelGrid SlabGrid(double tIn = 20, double tOut = -10, double rhIn = 50, double rhOut = 80, CancellationToken token = default)
        {
            var volumes = new List<KoalaVolume>
            {
                new KoalaVolume("out", new VoxelContent(Bc(tOut, 0.04, rhOut, BoundaryZone.Exterior)), Box(0, 0, 0, 0.02, 0.1, 0.05), 1),
                new KoalaVolume("slab", new VoxelContent(Slab), Box(0.02, 0, 0, 0.22, 0.1, 0.05), 1),
                new KoalaVolume("in", new VoxelContent(Bc(tIn, 0.13, rhIn, BoundaryZone.Interior)), Box(0.22, 0, 0, 0.24, 0.1, 0.05), 1)
            };
            // At 0.01 m the 0.24 × 0.1 × 0.05 m extent gives 24 × 10 × 5 cells: exterior x 0–1,
            // slab x 2–21, interior x 22–23.
            return Solver3D.Voxelize(volumes, 0.01, null, token);
        }

        private static VoxelGrid Solved(double tIn = 20, double tOut = -10)
        {
            var grid = SlabGrid(tIn, tOut);
            // CalculateUValue and the Glaser step run on the grid after this thermal solve.
            Solver3D.SolveThermal(grid, null, CancellationToken.None);
            grid.UValue = Solver3D.CalculateUValue(grid);
            Solver3D.SolveGlaser3D(grid, null, CancellationToken.None);
            return grid;
        }

        [Fact]
        public void SlabGivesTheOneDimensionalUValueAndItsFaceAsContactArea()
        {
            var grid = Solved();
            Assert.Equal((24, 10, 5), (grid.Nx, grid.Ny, grid.Nz));
            // The expected value is 1 / (0.04 + 0.4 + 0.13) = 1 / 0.57 ≈ 1.754, allowed to differ
            // by 2 %.
            Assert.Equal(1 / (0.04 + 0.2 / 0.5 + 0.13), grid.UValue, 0.02 * grid.UValue);
            // The contact area is the slab's cross-section, 0.1 × 0.05 = 0.005 m².
            Assert.Equal(0.1 * 0.05, grid.ContactArea, 1e-9);
            Assert.Single(grid.BcsIn);
            Assert.Single(grid.BcsOut);
            // The vertices are single precision, so the extents are slightly more than 0.34, 0.3
            // and 0.2, yet must still round to whole cells.
            var wall = Solver3D.Voxelize(new List<KoalaVolume> { new KoalaVolume("wall", new VoxelContent(Slab), Box(0, 0, 0, 0.34f, 0.3f, 0.2f), 1) }, 0.01, null, default);
            Assert.Equal((34, 30, 20), (wall.Nx, wall.Ny, wall.Nz)); // single-precision vertices: 0.3f is 0.30000001
        }

        [Fact]
        public void HigherPriorityWinsWhereVolumesOverlap()
        {
            // The two runs swap priorities. The boxes overlap on x 0.05–0.1, which holds cell 7,
            // while cell 2 lies only in a and cell 12 only in b.
            foreach (var (pa, pb, winner) in new[] { (1, 2, "b"), (2, 1, "a") })
            {
                var a = new KoalaVolume("a", new VoxelContent(new Material("a", 1, 1, 1, "#FF0000", "a", HatchStyle.Solid, 1)), Box(0, 0, 0, 0.1, 0.1, 0.1), pa);
                var b = new KoalaVolume("b", new VoxelContent(new Material("b", 1, 1, 1, "#00FF00", "b", HatchStyle.Solid, 1)), Box(0.05, 0, 0, 0.15, 0.1, 0.1), pb);
                var grid = Solver3D.Voxelize(new List<KoalaVolume> { a, b }, 0.01, null, CancellationToken.None);
                Assert.Equal(winner, grid.ContentAt(grid.Index(7, 5, 5)).Name);
                Assert.Equal("a", grid.ContentAt(grid.Index(2, 5, 5)).Name);
                Assert.Equal("b", grid.ContentAt(grid.Index(12, 5, 5)).Name);
            }
        }

        [Theory]
        [InlineData(Axis.Z, 24, 10)]
        [InlineData(Axis.Y, 24, 5)]
        [InlineData(Axis.X, 10, 5)]
        public void SliceArraysHaveCellAndCornerSizes(Axis axis, int n1, int n2)
        {
            // Index 3 is the slice taken. A Z slice is Nx × Ny (24 × 10), a Y slice Nx × Nz and an
            // X slice Ny × Nz, and the node arrays hold one more entry per side for the cell
            // corners.
            var s = Solved().GetSlice(axis, 3);
            Assert.Equal((n1, n2), (s.Nx, s.Ny));
            Assert.Equal((n1, n2), (s.ContentIndices.GetLength(0), s.ContentIndices.GetLength(1)));
            Assert.Equal((n1, n2), (s.FluxMagnitudes.GetLength(0), s.FluxMagnitudes.GetLength(1)));
            Assert.Equal((n1 + 1, n2 + 1), (s.NodeTemperatures.GetLength(0), s.NodeTemperatures.GetLength(1)));
            Assert.Equal((n1 + 1, n2 + 1), (s.NodeRh.GetLength(0), s.NodeRh.GetLength(1)));
            // The width is cells times voxel size, for example 24 × 0.01 = 0.24 m.
            Assert.Equal(n1 * 0.01, s.Width, 9);
            Assert.Equal(n2 * 0.01, s.Height, 9);
        }

        [Fact]
        public void GridSurvivesSaveAndLoad()
        {
            var grid = Solved();
            string path = Path.GetTempFileName();
            grid.Save(path);
            var back = VoxelGrid.Load(path);
            File.Delete(path);
            Assert.Equal((grid.Nx, grid.Ny, grid.Nz, grid.MinX, grid.VoxelSize), (back.Nx, back.Ny, back.Nz, back.MinX, back.VoxelSize));
            Assert.Equal((grid.UValue, grid.ContactArea), (back.UValue, back.ContactArea));
            Assert.Equal(grid.Contents, back.Contents);
            Assert.Equal(grid.Temperatures, back.Temperatures);
            Assert.Equal(grid.Rh, back.Rh);
            Assert.Equal(grid.FluxMagnitudes, back.FluxMagnitudes);
            Assert.Equal(grid.ContentPalette.ConvertAll(c => c.Name), back.ContentPalette.ConvertAll(c => c.Name));
            Assert.Equal(BoundaryZone.Interior, back.BcsIn[0].Zone);
            Assert.Equal(Slab, back.ContentPalette.Find(c => c.IsMaterial).Material.Value);
        }

        [Fact]
        public void GlaserGivesTheBoundaryRhNextToEachBoundary()
        {
            var grid = Solved(20, 20); // one temperature, so RH follows the vapour pressure
            // Cell 2 is the first slab cell by the exterior (80 %), cell 21 the last by the
            // interior (50 %), and cell 12, mid-slab, gives the mean of 80 and 50, which is 65.
            Assert.Equal(80, grid.Rh[grid.Index(2, 5, 2)], 1.0);
            Assert.Equal(50, grid.Rh[grid.Index(21, 5, 2)], 1.0);
            Assert.Equal(65, grid.Rh[grid.Index(12, 5, 2)], 1.0);
        }

        [Fact]
        public void CancelledTokenStopsTheSolve()
        {
            var grid = SlabGrid();
            // A token created already cancelled makes both the thermal solve and voxelising throw.
            var cancelled = new CancellationToken(true);
            Assert.ThrowsAny<OperationCanceledException>(() => Solver3D.SolveThermal(grid, null, cancelled));
            Assert.ThrowsAny<OperationCanceledException>(() => SlabGrid(token: cancelled));
        }

        [Fact]
        public void PngSliceExportStartsWithThePngSignature()
        {
            var slice = Solved().GetSlice(Axis.Z, 2);
            using var ms = new MemoryStream();
            SkiaExporter3D.ExportSliceToStream(slice, ms, ExportFormat.PNG, VisualizationType.Thermal, null, null, null, false,
                -10, 20, null, true, new LegendConfiguration { ShowIsocontours = true }, 800f);
            // The PNG standard fixes these as the first eight bytes of every PNG file.
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, ms.ToArray()[..8]);
        }
    }
}
