using System;
using System.Collections.Generic;

namespace KoalaSolver
{
    /// <summary>
    /// Steady vapour diffusion on the heat mesh (the Glaser method in 2-D): the vapour pressure p
    /// solves ∇·(δ∇p) = 0 with δ = δ0/μ; the surfaces (exterior and interior faces, the faces of
    /// boundary-slot regions) hold the vapour pressure of the air behind them, surface vapour
    /// resistances being neglected; boundary-slot regions hold their boundary's vapour pressure.
    /// The relative humidity is p / p_sat(T) at each node. It is not capped: values of 100 % and
    /// more mark where the diffusion field reaches saturation, that is a condensation risk.
    /// </summary>
    public static class Glaser2D
    {
        /// <summary>Water vapour permeability of still air, kg/(m·s·Pa).</summary>
        public const double Delta0 = 2e-10;

        public class GlaserResult
        {
            /// <summary>Relative humidity per node (same order as the node list), %.</summary>
            public double[] RelativeHumidity { get; set; }
            /// <summary>Vapour pressure per node, Pa.</summary>
            public double[] VapourPressure { get; set; }
            /// <summary>True where some node reaches 100 % or more.</summary>
            public bool HasCondensation { get; set; }
        }

        /// <summary>
        /// Saturation vapour pressure over water (θ ≥ 0 °C) or ice (θ &lt; 0 °C) after ISO 13788, Pa.
        /// </summary>
        public static double SaturationPressure(double celsius) => celsius >= 0
            ? 610.5 * Math.Exp(17.269 * celsius / (237.3 + celsius))
            : 610.5 * Math.Exp(21.875 * celsius / (265.5 + celsius));

        /// <summary>The vapour pressure of a boundary's air, Pa.</summary>
        public static double VapourPressure(BoundaryCondition boundary) =>
            boundary.RelativeHumidity / 100.0 * SaturationPressure(boundary.Temperature);

        /// <summary>
        /// Solves the vapour field on the mesh. temperatures holds one value per node (°C), as
        /// written by Solver.Solve; null takes Node.Temperature.
        /// </summary>
        public static GlaserResult Calculate(Construction construction, List<Node> nodes, List<Element> elements, double[] temperatures)
        {
            if (construction == null) throw new ArgumentNullException(nameof(construction));
            int n = nodes.Count;
            if (temperatures == null)
            {
                temperatures = new double[n];
                for (int i = 0; i < n; i++) temperatures[i] = nodes[i].Temperature;
            }
            if (temperatures.Length != n) throw new ArgumentException("One temperature per node is needed.", nameof(temperatures));

            var surface = Surfaces.Find(construction, nodes, elements);
            var weight = new double[n];
            var weighted = new double[n];
            foreach (var edge in surface.Edges)
            {
                double p = VapourPressure(edge.Boundary);
                weight[edge.A] += edge.Length; weighted[edge.A] += edge.Length * p;
                weight[edge.B] += edge.Length; weighted[edge.B] += edge.Length * p;
            }

            double pe = construction.OutdoorRelativeHumidity / 100 * SaturationPressure(construction.OutdoorTemperature);
            double pi = construction.IndoorRelativeHumidity / 100 * SaturationPressure(construction.IndoorTemperature);
            var isFixed = new bool[n];
            var p0 = new double[n];
            for (int i = 0; i < n; i++)
            {
                double share = surface.Depth > 0 ? (nodes[i].Y - surface.MinY) / surface.Depth : 0.5;
                p0[i] = pe + share * (pi - pe);
                if (weight[i] > 0) { isFixed[i] = true; p0[i] = weighted[i] / weight[i]; }
                else if (!surface.InMaterial[i])
                {
                    isFixed[i] = true;
                    if (surface.RegionBoundary[i] != null) p0[i] = VapourPressure(surface.RegionBoundary[i]);
                }
            }

            var coefficient = new double[elements.Count];
            for (int e = 0; e < elements.Count; e++)
            {
                if (elements[e].IsBoundary) continue;
                double mu = elements[e].Material.Mu;
                coefficient[e] = Delta0 / (mu > 0 ? mu : 1);
            }

            SparseSystem.SolveField(nodes, elements, coefficient, new double[n], new double[n], isFixed, p0);

            var result = new GlaserResult { RelativeHumidity = new double[n], VapourPressure = p0 };
            for (int i = 0; i < n; i++)
            {
                result.RelativeHumidity[i] = 100 * p0[i] / SaturationPressure(temperatures[i]);
                if (result.RelativeHumidity[i] >= 100) result.HasCondensation = true;
            }
            return result;
        }
    }
}
