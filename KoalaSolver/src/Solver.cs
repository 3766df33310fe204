using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace KoalaSolver
{
    /// <summary>
    /// The 2-D steady heat analysis of a construction's cross-section: a structured mesh of
    /// rectangles (x across UnitLength, y through the layers from the exterior face at y = 0 to
    /// the interior face at y = total thickness), bilinear elements, surface resistances as lumped
    /// Robin terms, and a conjugate gradient solver with an incomplete Cholesky preconditioner.
    /// </summary>
    public static class Solver
    {
        /// <summary>Grid lines closer than this (m) are merged.</summary>
        private const double LineTolerance = 1e-8;
        /// <summary>Meshes above this many nodes are refused (the target element size is too small).</summary>
        private const int MaxNodes = 4_000_000;
        /// <summary>Smaller surface resistances (m²K/W) are raised to this, so a zero Rs stays finite.</summary>
        internal const double MinSurfaceResistance = 1e-4;

        /// <summary>
        /// Meshes the cross-section into rectangles of about TargetElementSize, with grid lines at
        /// every layer interface, every stud edge and every flange and web edge of the profiles, and
        /// at least one row of elements per layer. Layers without a positive thickness get no rows.
        /// Node ids are their indices; nodes run row by row (x fastest), from the exterior face up.
        /// Each element's nodes are counter-clockwise from its lower-left corner (x right, y up).
        /// </summary>
        public static void Discretize(Construction construction, out List<Node> nodes, out List<Element> elements)
        {
            if (construction == null) throw new ArgumentNullException(nameof(construction));
            double width = construction.UnitLength, size = construction.TargetElementSize;
            if (!(width > 0)) throw new ArgumentException("The unit length must be positive.");
            if (!(size > 0)) throw new ArgumentException("The target element size must be positive.");
            var layers = construction.Layers ?? new List<Layer>();

            var xLines = new List<double> { 0, width };
            var yLines = new List<double> { 0 };
            var tops = new double[layers.Count];
            double depth = 0;
            for (int k = 0; k < layers.Count; k++)
            {
                var layer = layers[k];
                tops[k] = depth;
                if (!(layer.Thickness > 0)) continue;
                AddStudLines(layer, depth, width, xLines, yLines);
                depth += layer.Thickness;
                yLines.Add(depth);
            }
            if (!(depth > 0)) throw new ArgumentException("The construction has no layer of positive thickness.");

            double[] xs = Subdivide(xLines, width, size), ys = Subdivide(yLines, depth, size);
            int nx = xs.Length, ny = ys.Length;
            if ((long)nx * ny > MaxNodes)
                throw new ArgumentException($"The mesh would hold {(long)nx * ny} nodes; raise the element size.");

            nodes = new List<Node>(nx * ny);
            for (int j = 0; j < ny; j++)
                for (int i = 0; i < nx; i++)
                    nodes.Add(new Node { Id = j * nx + i, X = xs[i], Y = ys[j] });

            elements = new List<Element>((nx - 1) * (ny - 1));
            int layerIndex = 0;
            for (int j = 0; j + 1 < ny; j++)
            {
                double yc = 0.5 * (ys[j] + ys[j + 1]);
                while (layerIndex < layers.Count - 1 && !(layers[layerIndex].Thickness > 0 && yc < tops[layerIndex] + layers[layerIndex].Thickness))
                    layerIndex++;
                var layer = layers[layerIndex];
                for (int i = 0; i + 1 < nx; i++)
                {
                    int n0 = j * nx + i;
                    elements.Add(new Element
                    {
                        NodeIds = new[] { n0, n0 + 1, n0 + nx + 1, n0 + nx },
                        Slot = layer.SlotAt(0.5 * (xs[i] + xs[i + 1]), yc - tops[layerIndex]),
                        LayerIndex = layerIndex
                    });
                }
            }
        }

        /// <summary>
        /// Grid lines of a stud layer: both edges of every stud, and for profiles the edges of the
        /// flanges and webs (after rotation and flips), as lines across the width (x) and through
        /// the layer (y, the layer's exterior face at top).
        /// </summary>
        private static void AddStudLines(Layer layer, double top, double width, List<double> xLines, List<double> yLines)
        {
            double stud, gap, offset;
            var boxX = new List<double>();
            switch (layer)
            {
                case InhomogeneousLayer l:
                    (stud, gap, offset) = (l.StudWidth, l.GapWidth, l.StartOffset);
                    boxX.Add(0); boxX.Add(stud);
                    break;
                case ProfileStudLayer p:
                    (stud, gap, offset) = (p.StudWidth, p.GapWidth, p.StartOffset);
                    ProfileLines(p, boxX, out var boxY);
                    foreach (double by in boxY) yLines.Add(top + p.Thickness - by);
                    break;
                default:
                    return;
            }
            double period = stud + gap;
            if (!(stud > 0) || !(period > 0)) return;
            if (width / period > 100_000) throw new ArgumentException("The stud period is too small for the width.");
            double first = offset - Math.Ceiling(offset / period) * period;
            for (double start = first; start < width; start += period)
                foreach (double bx in boxX)
                    if (start + bx > 0 && start + bx < width) xLines.Add(start + bx);
        }

        /// <summary>
        /// The flange and web edges of a profile in its stud box: x from the stud's start, y from
        /// the box's bottom (the layer's interior face), as StudProfileHelper places the profile.
        /// </summary>
        private static void ProfileLines(ProfileStudLayer p, List<double> boxX, out List<double> boxY)
        {
            double W = p.StudWidth, H = p.Thickness, web = p.WebThickness, flange = p.FlangeThickness;
            bool turned = p.Rotation == ProfileRotation.R90 || p.Rotation == ProfileRotation.R270;
            double w = turned ? H : W, h = turned ? W : H;
            var px = new[] { 0, web, w - web, (w - web) / 2, (w + web) / 2, w };
            var py = new[] { 0, flange, h - flange, h };
            IEnumerable<double> xs, ys;
            switch (p.Rotation)
            {
                case ProfileRotation.R90: xs = py.Select(v => W - v); ys = px; break;
                case ProfileRotation.R180: xs = px.Select(v => W - v); ys = py.Select(v => H - v); break;
                case ProfileRotation.R270: xs = py; ys = px.Select(v => H - v); break;
                default: xs = px; ys = py; break;
            }
            boxX.AddRange(xs.Select(v => p.FlipX ? W - v : v).Where(v => v >= 0 && v <= W));
            boxY = ys.Select(v => p.FlipY ? H - v : v).Where(v => v >= 0 && v <= H).ToList();
        }

        /// <summary>
        /// The sorted, merged lines within [0, end], each gap cut into equal parts of at most about size.
        /// </summary>
        private static double[] Subdivide(List<double> lines, double end, double size)
        {
            var sorted = lines.Where(v => v >= 0 && v <= end).OrderBy(v => v).ToList();
            var kept = new List<double> { 0 };
            foreach (double v in sorted)
                if (v - kept[kept.Count - 1] > LineTolerance) kept.Add(v);
            if (end - kept[kept.Count - 1] <= LineTolerance) kept[kept.Count - 1] = end; else kept.Add(end);

            var result = new List<double> { 0 };
            for (int k = 1; k < kept.Count; k++)
            {
                double a = kept[k - 1], b = kept[k];
                int parts = Math.Max(1, (int)Math.Ceiling((b - a) / size - 1e-6));
                for (int m = 1; m <= parts; m++) result.Add(m == parts ? b : a + (b - a) * m / parts);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Solves the steady temperature field and writes Node.Temperature, and each node's
        /// InteriorConductance and InteriorAirTemperature. The exterior face (lowest y) meets
        /// OutdoorTemperature through Rse, the interior face (highest y) IndoorTemperature through
        /// Rsi; elements holding a boundary slot do not conduct, and the edges where material
        /// elements meet them exchange with that boundary's Temperature through its
        /// SurfaceResistance. The sides are adiabatic. Nodes touching only boundary-slot elements
        /// take that boundary's temperature. Elements are taken as axis-aligned rectangles.
        /// </summary>
        public static void Solve(Construction construction, List<Node> nodes, List<Element> elements)
        {
            if (construction == null) throw new ArgumentNullException(nameof(construction));
            int n = nodes.Count;
            var surface = Surfaces.Find(construction, nodes, elements);

            var g = new double[n];
            var gt = new double[n];
            var interiorG = new double[n];
            var interiorGt = new double[n];
            foreach (var edge in surface.Edges)
            {
                double w = 0.5 * edge.Length / Math.Max(edge.Boundary.SurfaceResistance, MinSurfaceResistance);
                foreach (int id in new[] { edge.A, edge.B })
                {
                    g[id] += w;
                    gt[id] += w * edge.Boundary.Temperature;
                    if (edge.Boundary.Zone == BoundaryZone.Interior)
                    {
                        interiorG[id] += w;
                        interiorGt[id] += w * edge.Boundary.Temperature;
                    }
                }
            }

            var coefficient = new double[elements.Count];
            for (int e = 0; e < elements.Count; e++)
            {
                if (elements[e].IsBoundary) continue;
                coefficient[e] = elements[e].Material.Conductivity;
                if (!(coefficient[e] > 0))
                    throw new InvalidOperationException($"Material '{elements[e].Material.Name}' has no positive conductivity.");
            }

            var isFixed = new bool[n];
            var x = new double[n];
            for (int i = 0; i < n; i++)
            {
                double share = surface.Depth > 0 ? (nodes[i].Y - surface.MinY) / surface.Depth : 0.5;
                x[i] = construction.OutdoorTemperature + share * (construction.IndoorTemperature - construction.OutdoorTemperature);
                if (surface.InMaterial[i]) continue;
                isFixed[i] = true;
                if (surface.RegionBoundary[i] != null) x[i] = surface.RegionBoundary[i].Temperature;
            }

            SparseSystem.SolveField(nodes, elements, coefficient, g, gt, isFixed, x);

            for (int i = 0; i < n; i++)
            {
                nodes[i].Temperature = x[i];
                nodes[i].InteriorConductance = interiorG[i];
                nodes[i].InteriorAirTemperature = interiorG[i] > 0 ? interiorGt[i] / interiorG[i] : construction.IndoorTemperature;
            }
        }

        /// <summary>
        /// The simulated U-value (W/m²K): the heat flow from the interior air into the construction
        /// (through the interior face and any interior-zone boundary slots) per m² of UnitLength and
        /// per K of (Indoor − Outdoor). Needs nodes solved by Solve; 0 where nothing flows or the two
        /// temperatures are equal.
        /// </summary>
        public static double CalculateFemUValue(Construction construction, List<Node> nodes)
        {
            if (construction == null || nodes == null || !(construction.UnitLength > 0)) return 0;
            double dt = construction.IndoorTemperature - construction.OutdoorTemperature;
            if (Math.Abs(dt) < 1e-12) return 0;
            double q = 0;
            foreach (var node in nodes)
                q += node.InteriorConductance * (node.InteriorAirTemperature - node.Temperature);
            return q / (construction.UnitLength * dt);
        }

        /// <summary>
        /// Writes the detailed CSV report: the construction and its boundary conditions, the layers,
        /// the estimated (parallel paths) and simulated (FEM) U-values, and one row per node with its
        /// position, temperature and relative humidity (Node.Rh). SI units, or IP units when
        /// imperial (in, °F, Btu/h·ft²·°F, h·ft²·°F/Btu, Btu·in/h·ft²·°F).
        /// </summary>
        public static void GenerateCsvReport(Construction construction, List<Node> nodes, List<Element> elements, string path, bool imperial)
        {
            const double UIp = 5.678263, LambdaIp = 6.933472, InchesPerMetre = 1 / 0.0254;
            Func<double, double> len = v => imperial ? v * InchesPerMetre : v;
            Func<double, double> temp = v => imperial ? UnitConversions.CToF(v) : v;
            Func<double, double> u = v => imperial ? v / UIp : v;
            Func<double, double> r = v => imperial ? v * UIp : v;
            Func<double, double> lambda = v => imperial ? v * LambdaIp : v;
            string L = imperial ? "in" : "m", T = imperial ? "°F" : "°C", U = imperial ? "Btu/h·ft²·°F" : "W/m²K";
            string R = imperial ? "h·ft²·°F/Btu" : "m²K/W", K = imperial ? "Btu·in/h·ft²·°F" : "W/mK";
            var inv = CultureInfo.InvariantCulture;
            string F(double v) => v.ToString("0.######", inv);

            var sb = new StringBuilder();
            void Row(params string[] cells) => sb.AppendLine(string.Join(",", cells.Select(Csv)));

            Row("Koala Detailed Report");
            Row("Construction", construction.Name);
            Row("Unit system", imperial ? "IP (imperial)" : "SI (metric)");
            Row($"Unit length [{L}]", F(len(construction.UnitLength)));
            Row($"Target element size [{L}]", F(len(construction.TargetElementSize)));
            Row($"Total thickness [{L}]", F(len(construction.Layers.Sum(l => Math.Max(0, l.Thickness)))));
            Row($"Outdoor temperature [{T}]", F(temp(construction.OutdoorTemperature)));
            Row("Outdoor relative humidity [%]", F(construction.OutdoorRelativeHumidity));
            Row($"Indoor temperature [{T}]", F(temp(construction.IndoorTemperature)));
            Row("Indoor relative humidity [%]", F(construction.IndoorRelativeHumidity));
            Row($"Rse [{R}]", F(r(construction.Rse)));
            Row($"Rsi [{R}]", F(r(construction.Rsi)));
            Row("Nodes", (nodes?.Count ?? 0).ToString(inv));
            Row("Elements", (elements?.Count ?? 0).ToString(inv));
            sb.AppendLine();

            Row("Layers (exterior to interior)");
            Row("#", "Kind", "Base", $"Base conductivity [{K}]", "Secondary", $"Secondary conductivity [{K}]", "Infill",
                $"Thickness [{L}]", $"Stud width [{L}]", $"Gap width [{L}]");
            for (int k = 0; k < construction.Layers.Count; k++)
            {
                var layer = construction.Layers[k];
                (string kind, MaterialSlot secondary, MaterialSlot infill, double stud, double gap) = layer switch
                {
                    InhomogeneousLayer l => ("Studs", l.SecondarySlot, (MaterialSlot)null, l.StudWidth, l.GapWidth),
                    ProfileStudLayer p => ($"Profile {p.ProfileType}", p.SecondarySlot, p.InfillSlot, p.StudWidth, p.GapWidth),
                    _ => ("Homogeneous", (MaterialSlot)null, (MaterialSlot)null, 0.0, 0.0)
                };
                Row((k + 1).ToString(inv), kind, SlotName(layer.BaseSlot), F(lambda(layer.BaseMaterial.Conductivity)),
                    SlotName(secondary), secondary == null ? "" : F(lambda(secondary.MaterialOrAir.Conductivity)), SlotName(infill),
                    F(len(layer.Thickness)), secondary == null ? "" : F(len(stud)), secondary == null ? "" : F(len(gap)));
            }
            sb.AppendLine();

            double estimated = construction.CalculateUValue(), simulated = CalculateFemUValue(construction, nodes);
            Row("Results");
            Row($"Estimated U-value (parallel paths) [{U}]", F(u(estimated)));
            Row($"Simulated U-value (FEM) [{U}]", F(u(simulated)));
            Row($"Simulated R-value (air to air) [{R}]", simulated > 0 ? F(r(1 / simulated)) : "");
            sb.AppendLine();

            Row("Node results");
            Row("Node", $"X [{L}]", $"Y from exterior face [{L}]", $"Temperature [{T}]", "Relative humidity [%]");
            if (nodes != null)
                foreach (var node in nodes)
                    Row(node.Id.ToString(inv), F(len(node.X)), F(len(node.Y)), F(temp(node.Temperature)), F(node.Rh));

            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        private static string SlotName(MaterialSlot slot) =>
            slot == null ? "" : slot.IsBoundary ? $"{slot.Boundary.Name} (boundary)" : slot.MaterialOrAir.Name;

        private static string Csv(string cell)
        {
            cell ??= "";
            return cell.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? cell : "\"" + cell.Replace("\"", "\"\"") + "\"";
        }
    }

    /// <summary>
    /// Where a mesh meets air: the element edges on the exterior and interior faces, and those
    /// where a material element meets a boundary-slot element, each with the boundary behind it;
    /// which nodes touch material; and, for nodes inside a boundary region, its boundary.
    /// </summary>
    internal sealed class Surfaces
    {
        internal readonly struct Edge
        {
            public readonly int A, B;
            public readonly double Length;
            public readonly BoundaryCondition Boundary;

            public Edge(int a, int b, double length, BoundaryCondition boundary) => (A, B, Length, Boundary) = (a, b, length, boundary);
        }

        public List<Edge> Edges { get; } = new List<Edge>();
        public bool[] InMaterial { get; private set; }
        public BoundaryCondition[] RegionBoundary { get; private set; }
        public double MinY { get; private set; }
        public double Depth { get; private set; }

        public static Surfaces Find(Construction c, List<Node> nodes, List<Element> elements)
        {
            if (nodes == null) throw new ArgumentNullException(nameof(nodes));
            if (elements == null) throw new ArgumentNullException(nameof(elements));
            int n = nodes.Count;
            var s = new Surfaces { InMaterial = new bool[n], RegionBoundary = new BoundaryCondition[n] };
            if (n == 0) return s;
            double minY = nodes.Min(v => v.Y), maxY = nodes.Max(v => v.Y);
            double tol = 1e-9 * Math.Max(1, maxY - minY);
            (s.MinY, s.Depth) = (minY, maxY - minY);

            var outside = new BoundaryCondition("Outdoor", c.OutdoorTemperature, c.Rse, c.OutdoorRelativeHumidity, "") { Zone = BoundaryZone.Exterior };
            var inside = new BoundaryCondition("Indoor", c.IndoorTemperature, c.Rsi, c.IndoorRelativeHumidity, "") { Zone = BoundaryZone.Interior };
            var owner = new Dictionary<long, int>(elements.Count * 2);
            for (int e = 0; e < elements.Count; e++)
            {
                var el = elements[e];
                var ids = el.NodeIds;
                if (ids == null || ids.Length != 4 || ids.Any(id => id < 0 || id >= n))
                    throw new ArgumentException($"Element {e} does not name four nodes of the list.");
                foreach (int id in ids)
                {
                    if (!el.IsBoundary) s.InMaterial[id] = true;
                    else s.RegionBoundary[id] ??= el.Slot.Boundary;
                }
                for (int k = 0; k < 4; k++)
                {
                    int a = ids[k], b = ids[(k + 1) % 4];
                    Node na = nodes[a], nb = nodes[b];
                    double length = Math.Sqrt((na.X - nb.X) * (na.X - nb.X) + (na.Y - nb.Y) * (na.Y - nb.Y));
                    if (!el.IsBoundary)
                    {
                        if (Math.Abs(na.Y - minY) <= tol && Math.Abs(nb.Y - minY) <= tol) s.Edges.Add(new Edge(a, b, length, outside));
                        else if (Math.Abs(na.Y - maxY) <= tol && Math.Abs(nb.Y - maxY) <= tol) s.Edges.Add(new Edge(a, b, length, inside));
                    }
                    long key = (long)Math.Min(a, b) * n + Math.Max(a, b);
                    if (!owner.TryGetValue(key, out int other)) { owner[key] = e; continue; }
                    var oe = elements[other];
                    if (oe.IsBoundary != el.IsBoundary)
                        s.Edges.Add(new Edge(a, b, length, (el.IsBoundary ? el : oe).Slot.Boundary));
                }
            }
            return s;
        }
    }

    /// <summary>
    /// Assembly of the steady diffusion equation ∇·(k∇u) = 0 on bilinear rectangles with lumped
    /// Robin terms and fixed nodes, and its solution by conjugate gradients preconditioned with an
    /// incomplete Cholesky factorisation (no fill) on a CSR matrix.
    /// </summary>
    internal static class SparseSystem
    {
        private const double RelativeTolerance = 1e-11;

        /// <summary>
        /// Solves for u: element e conducts with coefficient[e] (0: not at all); node i exchanges
        /// g[i]·(ambient − u_i), given as g and gv = Σ g·ambient; fixed nodes keep the value in x.
        /// On entry x holds the fixed values and a first guess for the others; on return the solution.
        /// </summary>
        public static void SolveField(List<Node> nodes, List<Element> elements, double[] coefficient, double[] g, double[] gv, bool[] isFixed, double[] x)
        {
            int n = nodes.Count;
            var free = new int[n];
            int m = 0;
            for (int i = 0; i < n; i++) free[i] = isFixed[i] ? -1 : m++;
            if (m == 0) return;

            // Row capacities: a node sees at most four nodes of each element around it.
            var start = new int[m + 1];
            for (int e = 0; e < elements.Count; e++)
                if (coefficient[e] > 0)
                    foreach (int id in elements[e].NodeIds)
                        if (free[id] >= 0) start[free[id] + 1] += 4;
            for (int i = 0; i < m; i++) start[i + 1] += start[i] + 1;
            var count = new int[m];
            var col = new int[start[m]];
            var val = new double[start[m]];
            var rhs = new double[m];

            void Add(int row, int c, double v)
            {
                int s = start[row], end = s + count[row];
                for (int k = s; k < end; k++)
                    if (col[k] == c) { val[k] += v; return; }
                col[end] = c; val[end] = v; count[row]++;
            }

            var sx = new double[4];
            var sy = new double[4];
            for (int e = 0; e < elements.Count; e++)
            {
                double k = coefficient[e];
                if (!(k > 0)) continue;
                var ids = elements[e].NodeIds;
                double x0 = double.MaxValue, x1 = double.MinValue, y0 = double.MaxValue, y1 = double.MinValue;
                foreach (int id in ids)
                {
                    x0 = Math.Min(x0, nodes[id].X); x1 = Math.Max(x1, nodes[id].X);
                    y0 = Math.Min(y0, nodes[id].Y); y1 = Math.Max(y1, nodes[id].Y);
                }
                double a = x1 - x0, b = y1 - y0;
                if (!(a > 0) || !(b > 0)) continue;
                for (int p = 0; p < 4; p++)
                {
                    sx[p] = nodes[ids[p]].X > 0.5 * (x0 + x1) ? 1 : -1;
                    sy[p] = nodes[ids[p]].Y > 0.5 * (y0 + y1) ? 1 : -1;
                }
                double cx = k * b / a / 12, cy = k * a / b / 12;
                for (int p = 0; p < 4; p++)
                {
                    int row = free[ids[p]];
                    if (row < 0) continue;
                    for (int q = 0; q < 4; q++)
                    {
                        double kpq = cx * sx[p] * sx[q] * (3 + sy[p] * sy[q]) + cy * sy[p] * sy[q] * (3 + sx[p] * sx[q]);
                        int c = free[ids[q]];
                        if (c >= 0) Add(row, c, kpq);
                        else rhs[row] -= kpq * x[ids[q]];
                    }
                }
            }
            for (int i = 0; i < n; i++)
            {
                int row = free[i];
                if (row < 0) continue;
                if (g[i] > 0) { Add(row, row, g[i]); rhs[row] += gv[i]; }
                if (count[row] == 0) { Add(row, row, 1); rhs[row] = x[i]; }
            }

            // Compact into CSR with sorted columns.
            var rowPtr = new int[m + 1];
            for (int i = 0; i < m; i++) rowPtr[i + 1] = rowPtr[i] + count[i];
            var cols = new int[rowPtr[m]];
            var vals = new double[rowPtr[m]];
            for (int i = 0; i < m; i++)
            {
                Array.Copy(col, start[i], cols, rowPtr[i], count[i]);
                Array.Copy(val, start[i], vals, rowPtr[i], count[i]);
                Array.Sort(cols, vals, rowPtr[i], count[i]);
            }

            var u = new double[m];
            for (int i = 0; i < n; i++) if (free[i] >= 0) u[free[i]] = x[i];
            new Csr(m, rowPtr, cols, vals).SolvePcg(rhs, u);
            for (int i = 0; i < n; i++) if (free[i] >= 0) x[i] = u[free[i]];
        }

        private sealed class Csr
        {
            private readonly int _n;
            private readonly int[] _rowPtr, _col, _diag;
            private readonly double[] _val;
            private double[] _l, _ld;

            public Csr(int n, int[] rowPtr, int[] col, double[] val)
            {
                (_n, _rowPtr, _col, _val) = (n, rowPtr, col, val);
                _diag = new int[n];
                for (int i = 0; i < n; i++)
                {
                    _diag[i] = -1;
                    for (int k = rowPtr[i]; k < rowPtr[i + 1]; k++) if (col[k] == i) _diag[i] = k;
                    if (_diag[i] < 0) throw new InvalidOperationException("The system has an empty diagonal.");
                }
            }

            private void Multiply(double[] v, double[] result)
            {
                for (int i = 0; i < _n; i++)
                {
                    double s = 0;
                    for (int k = _rowPtr[i]; k < _rowPtr[i + 1]; k++) s += _val[k] * v[_col[k]];
                    result[i] = s;
                }
            }

            /// <summary>
            /// IC(0): L has the pattern of A's lower part. Bilinear elements of high aspect ratio
            /// give positive off-diagonal entries, so a pivot may fail; then the diagonal is raised
            /// a little and the factorisation retried, and at last Jacobi is used.
            /// </summary>
            private void Factorize()
            {
                for (double shift = 0; shift < 1; shift = shift == 0 ? 1e-4 : shift * 4)
                    if (TryFactorize(shift)) return;
                _l = null;
                _ld = new double[_n];
                for (int i = 0; i < _n; i++) _ld[i] = _val[_diag[i]];
            }

            private bool TryFactorize(double shift)
            {
                _l = new double[_val.Length];
                _ld = new double[_n];
                for (int i = 0; i < _n; i++)
                {
                    int rs = _rowPtr[i];
                    for (int k = rs; k < _diag[i]; k++)
                    {
                        int j = _col[k];
                        double s = _val[k];
                        int p = rs, q = _rowPtr[j];
                        while (p < k && q < _diag[j])
                        {
                            if (_col[p] == _col[q]) s -= _l[p++] * _l[q++];
                            else if (_col[p] < _col[q]) p++;
                            else q++;
                        }
                        _l[k] = s / _ld[j];
                    }
                    double d = _val[_diag[i]] * (1 + shift);
                    for (int k = rs; k < _diag[i]; k++) d -= _l[k] * _l[k];
                    if (!(d > 1e-12 * _val[_diag[i]])) return false;
                    _ld[i] = Math.Sqrt(d);
                }
                return true;
            }

            private void Precondition(double[] r, double[] z)
            {
                if (_l == null)
                {
                    for (int i = 0; i < _n; i++) z[i] = r[i] / _ld[i];
                    return;
                }
                for (int i = 0; i < _n; i++)
                {
                    double s = r[i];
                    for (int k = _rowPtr[i]; k < _diag[i]; k++) s -= _l[k] * z[_col[k]];
                    z[i] = s / _ld[i];
                }
                for (int i = _n - 1; i >= 0; i--)
                {
                    z[i] /= _ld[i];
                    double zi = z[i];
                    for (int k = _rowPtr[i]; k < _diag[i]; k++) z[_col[k]] -= _l[k] * zi;
                }
            }

            public void SolvePcg(double[] b, double[] x)
            {
                double bNorm = Math.Sqrt(b.Sum(v => v * v));
                var r = new double[_n];
                var z = new double[_n];
                var p = new double[_n];
                var ap = new double[_n];
                Multiply(x, ap);
                for (int i = 0; i < _n; i++) r[i] = b[i] - ap[i];
                if (bNorm == 0) bNorm = 1;
                if (Math.Sqrt(r.Sum(v => v * v)) <= RelativeTolerance * bNorm) return;

                Factorize();
                Precondition(r, z);
                Array.Copy(z, p, _n);
                double rz = Dot(r, z);
                int maxIterations = Math.Max(1000, 10 * _n);
                for (int it = 0; it < maxIterations; it++)
                {
                    Multiply(p, ap);
                    double pap = Dot(p, ap);
                    if (!(pap > 0)) break;
                    double alpha = rz / pap;
                    double rr = 0;
                    for (int i = 0; i < _n; i++)
                    {
                        x[i] += alpha * p[i];
                        r[i] -= alpha * ap[i];
                        rr += r[i] * r[i];
                    }
                    if (Math.Sqrt(rr) <= RelativeTolerance * bNorm) return;
                    Precondition(r, z);
                    double rzNew = Dot(r, z);
                    double beta = rzNew / rz;
                    rz = rzNew;
                    for (int i = 0; i < _n; i++) p[i] = z[i] + beta * p[i];
                }
                throw new InvalidOperationException("The conjugate gradient solver did not converge.");
            }

            private static double Dot(double[] a, double[] b)
            {
                double s = 0;
                for (int i = 0; i < a.Length; i++) s += a[i] * b[i];
                return s;
            }
        }
    }
}
