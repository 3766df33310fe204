using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace KoalaSolver
{
    /// <summary>
    /// The 3-D analysis on a voxel grid: voxelizing closed meshes, steady conduction with boundary
    /// voxels as fixed air temperatures behind their surface resistances, the U-value through the
    /// interior boundaries, and steady vapour diffusion (Glaser) for the relative humidity.
    /// Every step reports through <c>progress</c> (may be null) and throws
    /// OperationCanceledException when its token is cancelled.
    /// </summary>
    public static class Solver3D
    {
        /// <summary>
        /// Largest grid Voxelize builds: the grid keeps 26 bytes per voxel, a solve about 140 more
        /// per material voxel.
        /// </summary>
        public const long MaxVoxels = 50_000_000;
        /// <summary>Vapour permeability of still air, kg/(m·s·Pa).</summary>
        public const double Delta0 = 2.0e-10;

        private static readonly (int di, int dj, int dk)[] Directions = { (-1, 0, 0), (1, 0, 0), (0, -1, 0), (0, 1, 0), (0, 0, -1), (0, 0, 1) };

        /// <summary>
        /// Fills a voxel where its centre lies inside a volume's closed mesh (parity of the mesh
        /// crossings along X through the row of centres); where volumes overlap, the one with the
        /// higher priority wins. The grid spans the volumes' box from its minimum corner.
        /// </summary>
        public static VoxelGrid Voxelize(List<KoalaVolume> volumes, double voxelSize, Action<string> progress, CancellationToken token)
        {
            if (!(voxelSize > 0)) throw new ArgumentException("The voxel size must be positive.", nameof(voxelSize));
            var usable = (volumes ?? new List<KoalaVolume>()).Where(v => v?.Mesh?.Faces != null && v.Content != null && v.Mesh.Faces.Count > 0).ToList();
            if (usable.Count == 0) throw new ArgumentException("There is no volume with a mesh to voxelize.", nameof(volumes));

            double[] lo = { double.MaxValue, double.MaxValue, double.MaxValue }, hi = { double.MinValue, double.MinValue, double.MinValue };
            foreach (var f in usable.SelectMany(v => v.Mesh.Faces))
                foreach (var p in new[] { f.V1, f.V2, f.V3 })
                {
                    lo[0] = Math.Min(lo[0], p.X); lo[1] = Math.Min(lo[1], p.Y); lo[2] = Math.Min(lo[2], p.Z);
                    hi[0] = Math.Max(hi[0], p.X); hi[1] = Math.Max(hi[1], p.Y); hi[2] = Math.Max(hi[2], p.Z);
                }
            int Cells(int a) => CellCount(hi[a] - lo[a], voxelSize);
            int nx = Cells(0), ny = Cells(1), nz = Cells(2);
            long total = (long)nx * ny * nz;
            if (total > MaxVoxels)
                throw new InvalidOperationException($"{nx}×{ny}×{nz} = {total:N0} voxels is more than {MaxVoxels:N0}; choose a larger voxel size.");
            var grid = new VoxelGrid(nx, ny, nz, lo[0], lo[1], lo[2], voxelSize);
            progress?.Invoke($"Voxel grid {nx}×{ny}×{nz} ({total:N0} voxels) at {voxelSize * 1000:0.###} mm");

            // One palette entry per material (by value) and per boundary condition (by instance).
            var ids = new List<VoxelContent>();
            int IdOf(VoxelContent c)
            {
                int at = ids.FindIndex(p => ReferenceEquals(p, c) || (c.IsMaterial && p.IsMaterial && p.Material.Value.Equals(c.Material.Value)));
                if (at < 0) { ids.Add(c); at = ids.Count - 1; }
                return at + 1;
            }
            var ordered = usable.OrderBy(v => v.Priority).ToList();
            for (int n = 0; n < ordered.Count; n++)
            {
                token.ThrowIfCancellationRequested();
                int id = IdOf(ordered[n].Content);
                if (id > ushort.MaxValue) throw new InvalidOperationException("More than 65535 distinct contents.");
                FillVolume(grid, ordered[n].Mesh, (ushort)id, token);
                progress?.Invoke($"Voxelized {n + 1}/{ordered.Count}: {ordered[n].Name}");
            }

            // Keep only the contents that some voxel holds, in first-use order.
            var newId = new ushort[ids.Count + 1];
            var contents = grid.Contents;
            for (int v = 0; v < contents.Length; v++)
            {
                int id = contents[v];
                if (id == 0) continue;
                if (newId[id] == 0)
                {
                    grid.ContentPalette.Add(ids[id - 1]);
                    newId[id] = (ushort)grid.ContentPalette.Count;
                }
                contents[v] = newId[id];
            }
            grid.UpdateBoundaryLists();
            grid.ContactArea = CountContacts(grid, BoundaryZone.Interior) * voxelSize * voxelSize;
            int filled = contents.Count(c => c != 0);
            progress?.Invoke($"{filled:N0} voxels filled with {grid.ContentPalette.Count} contents; interior contact {grid.ContactArea:0.####} m²");
            return grid;
        }

        /// <summary>
        /// Voxels along an extent, at least one. Mesh vertices are single precision, so an extent of
        /// a whole number of voxels may come out a little over it (0.3 m at 0.01 m: 30.0000012). A
        /// thousandth of a voxel is let go (enough up to some 8000 voxels from the origin); no voxel
        /// centre lies in it.
        /// </summary>
        public static int CellCount(double extent, double voxelSize) => Math.Max(1, (int)Math.Ceiling(extent / voxelSize - 1e-3));

        private static void FillVolume(VoxelGrid g, MeshGroup mesh, ushort id, CancellationToken token)
        {
            double h = g.VoxelSize;
            double minY = double.MaxValue, maxY = double.MinValue, minZ = double.MaxValue, maxZ = double.MinValue;
            foreach (var f in mesh.Faces)
                foreach (var p in new[] { f.V1, f.V2, f.V3 })
                {
                    minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
                    minZ = Math.Min(minZ, p.Z); maxZ = Math.Max(maxZ, p.Z);
                }
            // Positions in voxel units from the first centre, snapped to a centre within 1e-6, so that
            // faces that two volumes share give both the same voxel bounds.
            double Cell(double x, double origin)
            {
                double t = (x - origin) / h - 0.5, r = Math.Round(t);
                return Math.Abs(t - r) < 1e-6 ? r : t;
            }
            int First(double lo, double origin, int n) => Math.Max(0, (int)Math.Ceiling(Cell(lo, origin)));
            int Last(double hi, double origin, int n) => Math.Min(n - 1, (int)Math.Floor(Cell(hi, origin)));
            int j0 = First(minY, g.MinY, g.Ny), j1 = Last(maxY, g.MinY, g.Ny);
            int k0 = First(minZ, g.MinZ, g.Nz), k1 = Last(maxZ, g.MinZ, g.Nz);
            if (j1 < j0 || k1 < k0) return;
            int nj = j1 - j0 + 1;
            var rows = new List<double>[nj * (k1 - k0 + 1)];

            int count = 0;
            foreach (var f in mesh.Faces)
            {
                if ((++count & 1023) == 0) token.ThrowIfCancellationRequested();
                Vector3 a = f.V1, b = f.V2, c = f.V3;
                double area = (b.Y - a.Y) * (c.Z - a.Z) - (b.Z - a.Z) * (c.Y - a.Y);
                if (area == 0 || double.IsNaN(area)) continue; // parallel to the rays
                if (area < 0) (b, c) = (c, b);
                int fj0 = Math.Max(j0, First(Math.Min(a.Y, Math.Min(b.Y, c.Y)), g.MinY, g.Ny));
                int fj1 = Math.Min(j1, Last(Math.Max(a.Y, Math.Max(b.Y, c.Y)), g.MinY, g.Ny));
                int fk0 = Math.Max(k0, First(Math.Min(a.Z, Math.Min(b.Z, c.Z)), g.MinZ, g.Nz));
                int fk1 = Math.Min(k1, Last(Math.Max(a.Z, Math.Max(b.Z, c.Z)), g.MinZ, g.Nz));
                for (int k = fk0; k <= fk1; k++)
                {
                    double z = g.MinZ + (k + 0.5) * h;
                    for (int j = fj0; j <= fj1; j++)
                    {
                        double y = g.MinY + (j + 0.5) * h;
                        if (!Inside(b, c, y, z, out double wa) || !Inside(c, a, y, z, out double wb) || !Inside(a, b, y, z, out double wc)) continue;
                        double sum = wa + wb + wc;
                        if (!(sum > 0)) continue;
                        int row = (j - j0) + nj * (k - k0);
                        (rows[row] ??= new List<double>()).Add((wa * a.X + wb * b.X + wc * c.X) / sum);
                    }
                }
            }

            for (int row = 0; row < rows.Length; row++)
            {
                var xs = rows[row];
                if (xs == null) continue;
                xs.Sort();
                int j = j0 + row % nj, k = k0 + row / nj;
                for (int m = 0; m + 1 < xs.Count; m += 2)
                {
                    int i0 = Math.Max(0, (int)Math.Ceiling(Cell(xs[m], g.MinX)));
                    int i1 = Math.Min(g.Nx, (int)Math.Ceiling(Cell(xs[m + 1], g.MinX)));
                    if (i1 > i0) Array.Fill(g.Contents, id, g.Index(i0, j, k), i1 - i0);
                }
            }
        }

        /// <summary>
        /// Side test of point (y, z) against the edge p→q of a counter-clockwise triangle (in the
        /// YZ projection). The edge function is always computed from the edge's lower endpoint, so
        /// that the two triangles sharing an edge get the same number; a point on the edge belongs
        /// to the triangle that lies left of the edge taken upward, so a ray through an edge or a
        /// vertex counts exactly one crossing where the surface passes and none or two where it
        /// only touches.
        /// </summary>
        private static bool Inside(Vector3 p, Vector3 q, double y, double z, out double w)
        {
            bool up = p.Y < q.Y || (p.Y == q.Y && p.Z < q.Z);
            Vector3 lo = up ? p : q, hi = up ? q : p;
            double s = (hi.Y - lo.Y) * (z - lo.Z) - (hi.Z - lo.Z) * (y - lo.Y);
            w = up ? s : -s;
            return w > 0 || (w == 0 && up);
        }

        private static int CountContacts(VoxelGrid g, BoundaryZone zone)
        {
            int count = 0;
            ForEachMaterialFace(g, (v, n, content, other) =>
            {
                if (other != null && other.IsBoundaryCondition && other.BoundaryCondition.Zone == zone) count++;
            });
            return count;
        }

        /// <summary>Calls <paramref name="visit"/> for each of the six faces of every material voxel.</summary>
        private static void ForEachMaterialFace(VoxelGrid g, Action<int, int, VoxelContent, VoxelContent> visit)
        {
            for (int k = 0, v = 0; k < g.Nz; k++)
                for (int j = 0; j < g.Ny; j++)
                    for (int i = 0; i < g.Nx; i++, v++)
                    {
                        var content = g.ContentAt(v);
                        if (content == null || !content.IsMaterial) continue;
                        foreach (var (di, dj, dk) in Directions)
                        {
                            int a = i + di, b = j + dj, c = k + dk;
                            bool inGrid = a >= 0 && b >= 0 && c >= 0 && a < g.Nx && b < g.Ny && c < g.Nz;
                            int n = inGrid ? g.Index(a, b, c) : -1;
                            visit(v, n, content, inGrid ? g.ContentAt(n) : null);
                        }
                    }
        }

        /// <summary>Conductance (W/K) between two material voxels: harmonic mean of λ over one voxel.</summary>
        private static double Between(double h, double k1, double k2) => k1 + k2 > 0 ? 2 * h * k1 * k2 / (k1 + k2) : 0;

        /// <summary>Conductance from a material voxel's centre to the air of a boundary voxel.</summary>
        private static double ToBoundary(double h, double k, double rs) => k > 0 ? h * h / (h / (2 * k) + Math.Max(rs, 0)) : 0;

        /// <summary>
        /// Steady conduction: material voxels conduct (harmonic mean conductance between
        /// neighbours), boundary voxels hold their air temperature behind their surface resistance
        /// on the faces they share with material voxels, empty voxels and the grid's sides are
        /// adiabatic. Writes Temperatures (material voxels not connected to any boundary get no
        /// value) and FluxMagnitudes. Preconditioned conjugate gradients.
        /// </summary>
        public static void SolveThermal(VoxelGrid grid, Action<string> progress, CancellationToken token)
        {
            if (grid == null) throw new ArgumentNullException(nameof(grid));
            var palette = grid.ContentPalette;
            var lambda = new double[palette.Count + 1];
            var rs = new double[palette.Count + 1];
            var fixedT = new double[palette.Count + 1];
            for (int p = 0; p < palette.Count; p++)
            {
                lambda[p + 1] = palette[p].IsMaterial ? Math.Max(palette[p].Material.Value.Conductivity, 0) : 0;
                rs[p + 1] = palette[p].BoundaryCondition?.SurfaceResistance ?? 0;
                fixedT[p + 1] = palette[p].BoundaryCondition?.Temperature ?? 0;
            }

            int[] unknownOf = ConnectedMaterial(grid, token);
            double[] solution = SolveDiffusion(grid, unknownOf, lambda, rs, fixedT, "Thermal", progress, token);

            var t = grid.Temperatures;
            for (int v = 0; v < grid.Count; v++)
            {
                var c = grid.ContentAt(v);
                t[v] = c == null ? VoxelGrid.NoValue : c.IsBoundaryCondition ? c.BoundaryCondition.Temperature
                    : unknownOf[v] >= 0 ? solution[unknownOf[v]] : VoxelGrid.NoValue;
            }

            // Flux per voxel: the mean of the two face fluxes along each axis.
            double h = grid.VoxelSize;
            Array.Clear(grid.FluxMagnitudes);
            var q = new double[6];
            int face = 0;
            ForEachMaterialFace(grid, (v, n, content, other) =>
            {
                int d = face++ % 6;
                q[d] = 0;
                int id = grid.Contents[v];
                if (t[v] > -200 && other != null && t[n] > -200)
                {
                    double gc = other.IsMaterial ? Between(h, lambda[id], lambda[grid.Contents[n]]) : ToBoundary(h, lambda[id], rs[grid.Contents[n]]);
                    q[d] = gc * (t[v] - t[n]) / (h * h);
                }
                if (d == 5)
                {
                    double qx = (q[1] - q[0]) / 2, qy = (q[3] - q[2]) / 2, qz = (q[5] - q[4]) / 2;
                    grid.FluxMagnitudes[v] = Math.Sqrt(qx * qx + qy * qy + qz * qz);
                }
            });
        }

        /// <summary>
        /// Heat flow from the interior boundaries into the material divided by (ΔT × ContactArea),
        /// W/m²K; ΔT is the interior minus the exterior boundary temperature, each averaged over
        /// its contact faces. 0 when there is no solution, no contact or no temperature difference.
        /// </summary>
        public static double CalculateUValue(VoxelGrid grid)
        {
            if (grid == null) return 0;
            double h = grid.VoxelSize, heat = 0, tIn = 0, tOut = 0;
            int nIn = 0, nOut = 0;
            var t = grid.Temperatures;
            ForEachMaterialFace(grid, (v, n, content, other) =>
            {
                if (other == null || !other.IsBoundaryCondition) return;
                var bc = other.BoundaryCondition;
                if (bc.Zone == BoundaryZone.Interior)
                {
                    nIn++; tIn += bc.Temperature;
                    if (t[v] > -200) heat += ToBoundary(h, content.Material.Value.Conductivity, bc.SurfaceResistance) * (bc.Temperature - t[v]);
                }
                else { nOut++; tOut += bc.Temperature; }
            });
            double area = nIn * h * h;
            if (nIn == 0 || nOut == 0) return 0;
            double dT = tIn / nIn - tOut / nOut;
            return Math.Abs(dT) < 1e-9 ? 0 : heat / (dT * area);
        }

        /// <summary>
        /// Steady vapour diffusion on the solved temperature field: δ = δ0/μ in the material
        /// voxels, the boundary voxels' vapour pressure RH·p_sat(T) at their faces (no surface
        /// resistance to vapour, after ISO 13788), empty voxels closed. Writes Rh (% = p/p_sat(T),
        /// not capped, so ≥ 100 marks condensation); boundary voxels hold their own RH.
        /// </summary>
        public static void SolveGlaser3D(VoxelGrid grid, Action<string> progress, CancellationToken token)
        {
            if (grid == null) throw new ArgumentNullException(nameof(grid));
            var palette = grid.ContentPalette;
            var delta = new double[palette.Count + 1];
            var pFixed = new double[palette.Count + 1];
            for (int id = 1; id <= palette.Count; id++)
            {
                if (palette[id - 1].IsMaterial) delta[id] = Delta0 / Math.Max(palette[id - 1].Material.Value.Mu, 1e-3);
                var bc = palette[id - 1].BoundaryCondition;
                if (bc != null) pFixed[id] = Glaser2D.VapourPressure(bc);
            }

            var t = grid.Temperatures;
            var unknownOf = new int[grid.Count];
            int count = 0;
            for (int v = 0; v < grid.Count; v++)
                unknownOf[v] = grid.ContentAt(v)?.IsMaterial == true && t[v] > -200 ? count++ : -1;
            if (count == 0) throw new InvalidOperationException("No solved temperatures: run SolveThermal first.");

            double[] p = SolveDiffusion(grid, unknownOf, delta, new double[palette.Count + 1], pFixed, "Vapour", progress, token);
            bool condensation = false;
            for (int v = 0; v < grid.Count; v++)
            {
                var c = grid.ContentAt(v);
                grid.Rh[v] = c == null ? VoxelGrid.NoValue : c.IsBoundaryCondition ? c.BoundaryCondition.RelativeHumidity
                    : unknownOf[v] >= 0 ? 100.0 * p[unknownOf[v]] / Glaser2D.SaturationPressure(t[v]) : VoxelGrid.NoValue;
                condensation |= c != null && c.IsMaterial && grid.Rh[v] >= 100;
            }
            progress?.Invoke(condensation ? "Vapour: some voxels reach 100 % RH (condensation risk)" : "Vapour: no voxel reaches 100 % RH");
        }

        /// <summary>
        /// Unknown number per voxel for the material voxels connected (through material faces) to a
        /// boundary voxel; −1 elsewhere.
        /// </summary>
        private static int[] ConnectedMaterial(VoxelGrid g, CancellationToken token)
        {
            var unknownOf = new int[g.Count];
            Array.Fill(unknownOf, -1);
            var queue = new Queue<int>();
            ForEachMaterialFace(g, (v, n, content, other) =>
            {
                if (other != null && other.IsBoundaryCondition && unknownOf[v] < 0) { unknownOf[v] = 0; queue.Enqueue(v); }
            });
            if (queue.Count == 0) throw new InvalidOperationException("No material voxel touches a boundary-condition voxel.");
            var order = new List<int>();
            while (queue.Count > 0)
            {
                int v = queue.Dequeue();
                order.Add(v);
                if ((order.Count & 65535) == 0) token.ThrowIfCancellationRequested();
                int i = v % g.Nx, j = v / g.Nx % g.Ny, k = v / (g.Nx * g.Ny);
                foreach (var (di, dj, dk) in Directions)
                {
                    int a = i + di, b = j + dj, c = k + dk;
                    if (a < 0 || b < 0 || c < 0 || a >= g.Nx || b >= g.Ny || c >= g.Nz) continue;
                    int n = g.Index(a, b, c);
                    if (unknownOf[n] < 0 && g.ContentAt(n)?.IsMaterial == true) { unknownOf[n] = 0; queue.Enqueue(n); }
                }
            }
            order.Sort();
            for (int u = 0; u < order.Count; u++) unknownOf[order[u]] = u;
            return unknownOf;
        }

        /// <summary>
        /// Assembles and solves the diffusion system over the voxels with an unknown number:
        /// conductivity k per content id for materials; for boundary contents a surface resistance
        /// and a fixed value. Returns the value per unknown.
        /// </summary>
        private static double[] SolveDiffusion(VoxelGrid g, int[] unknownOf, double[] k, double[] rs, double[] fixedValue,
            string label, Action<string> progress, CancellationToken token)
        {
            int n = 0;
            foreach (int u in unknownOf) if (u >= 0) n++;
            double h = g.VoxelSize;
            var nb = new int[6 * n];
            var gc = new double[6 * n];
            var diag = new double[n];
            var rhs = new double[n];
            double refValue = 0;
            int refCount = 0;
            for (int p = 0; p < g.ContentPalette.Count; p++)
                if (g.ContentPalette[p].IsBoundaryCondition) { refValue += fixedValue[p + 1]; refCount++; }
            refValue = refCount > 0 ? refValue / refCount : 0; // solve for the deviation from it

            for (int kk = 0, v = 0; kk < g.Nz; kk++)
            {
                token.ThrowIfCancellationRequested();
                for (int j = 0; j < g.Ny; j++)
                    for (int i = 0; i < g.Nx; i++, v++)
                    {
                        int u = unknownOf[v];
                        if (u < 0) continue;
                        double ku = k[g.Contents[v]];
                        for (int d = 0; d < 6; d++)
                        {
                            var (di, dj, dk) = Directions[d];
                            int a = i + di, b = j + dj, c = kk + dk;
                            nb[6 * u + d] = u;
                            if (a < 0 || b < 0 || c < 0 || a >= g.Nx || b >= g.Ny || c >= g.Nz) continue;
                            int nv = g.Index(a, b, c);
                            var other = g.ContentAt(nv);
                            if (other == null) continue;
                            if (other.IsBoundaryCondition)
                            {
                                double gb = ToBoundary(h, ku, rs[g.Contents[nv]]);
                                diag[u] += gb;
                                rhs[u] += gb * (fixedValue[g.Contents[nv]] - refValue);
                            }
                            else if (unknownOf[nv] >= 0)
                            {
                                double gm = Between(h, ku, k[g.Contents[nv]]);
                                diag[u] += gm;
                                nb[6 * u + d] = unknownOf[nv];
                                gc[6 * u + d] = gm;
                            }
                        }
                    }
            }
            progress?.Invoke($"{label}: {n:N0} unknowns");
            var x = new double[n];
            Pcg(nb, gc, diag, rhs, x, label, progress, token);
            for (int u = 0; u < n; u++) x[u] += refValue;
            return x;
        }

        /// <summary>
        /// Jacobi-preconditioned conjugate gradients for the 7-point system
        /// diag·x − Σ gc·x[nb] = b, in parallel chunks; stops at a residual of 1e-9 of |b|.
        /// </summary>
        private static void Pcg(int[] nb, double[] gc, double[] diag, double[] b, double[] x, string label, Action<string> progress, CancellationToken token)
        {
            int n = b.Length;
            var inv = new double[n];
            for (int u = 0; u < n; u++) inv[u] = diag[u] > 0 ? 1 / diag[u] : 0;
            var r = (double[])b.Clone();
            var z = new double[n];
            var p = new double[n];
            var q = new double[n];
            int chunk = Math.Max(8192, n / (4 * Environment.ProcessorCount) + 1);
            int chunks = (n + chunk - 1) / chunk;
            var partA = new double[chunks];
            var partB = new double[chunks];

            double Sum(double[] parts) { double s = 0; foreach (double v in parts) s += v; return s; }
            void Run(Action<int, int, int> body) =>
                Parallel.For(0, chunks, c => body(c, c * chunk, Math.Min(n, (c + 1) * chunk)));

            Run((c, s, e) => { double rz = 0, bb = 0; for (int u = s; u < e; u++) { z[u] = r[u] * inv[u]; p[u] = z[u]; rz += r[u] * z[u]; bb += b[u] * b[u]; } partA[c] = rz; partB[c] = bb; });
            double rzOld = Sum(partA), bNorm = Math.Sqrt(Sum(partB));
            if (bNorm == 0) { progress?.Invoke($"{label}: uniform field"); return; }
            double tol = 1e-9 * bNorm, res = bNorm;
            int maxIter = Math.Max(1000, 20 * (int)Math.Sqrt(n) + 2000);
            var clock = Stopwatch.StartNew();
            long lastReport = 0;
            int it = 0;
            for (; it < maxIter && res > tol; it++)
            {
                token.ThrowIfCancellationRequested();
                Run((c, s, e) =>
                {
                    double pq = 0;
                    for (int u = s; u < e; u++)
                    {
                        int o = 6 * u;
                        double y = diag[u] * p[u] - gc[o] * p[nb[o]] - gc[o + 1] * p[nb[o + 1]] - gc[o + 2] * p[nb[o + 2]]
                                   - gc[o + 3] * p[nb[o + 3]] - gc[o + 4] * p[nb[o + 4]] - gc[o + 5] * p[nb[o + 5]];
                        q[u] = y;
                        pq += p[u] * y;
                    }
                    partA[c] = pq;
                });
                double pqSum = Sum(partA);
                if (!(pqSum > 0)) break;
                double alpha = rzOld / pqSum;
                Run((c, s, e) =>
                {
                    double rz = 0, rr = 0;
                    for (int u = s; u < e; u++)
                    {
                        x[u] += alpha * p[u];
                        r[u] -= alpha * q[u];
                        z[u] = r[u] * inv[u];
                        rz += r[u] * z[u];
                        rr += r[u] * r[u];
                    }
                    partA[c] = rz; partB[c] = rr;
                });
                double rzNew = Sum(partA);
                res = Math.Sqrt(Sum(partB));
                double beta = rzNew / rzOld;
                rzOld = rzNew;
                Run((c, s, e) => { for (int u = s; u < e; u++) p[u] = z[u] + beta * p[u]; });
                if (clock.ElapsedMilliseconds - lastReport > 500)
                {
                    lastReport = clock.ElapsedMilliseconds;
                    progress?.Invoke($"{label}: iteration {it + 1}, residual {res / bNorm:0.0e+0}");
                }
            }
            progress?.Invoke(res <= tol
                ? $"{label}: converged in {it} iterations ({clock.ElapsedMilliseconds} ms)"
                : $"{label}: stopped after {it} iterations at residual {res / bNorm:0.0e+0} ({clock.ElapsedMilliseconds} ms)");
        }
    }
}
