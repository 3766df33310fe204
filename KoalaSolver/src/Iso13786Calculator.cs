using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace KoalaSolver
{
    /// <summary>
    /// The dynamic thermal characteristics of ISO 13786 for one period of a sinusoidal
    /// temperature swing. Side 1 is the interior.
    /// </summary>
    public class Iso13786Result
    {
        /// <summary>|Y12| / U (dimensionless).</summary>
        public double DecrementFactor { get; set; }
        /// <summary>The lag of the periodic thermal transmittance Y12, h (0 … period).</summary>
        public double TimeShiftPeriodic { get; set; }
        /// <summary>|Y11|, the interior thermal admittance, W/m²K.</summary>
        public double InternalAdmittance { get; set; }
        /// <summary>κ1, the interior areal heat capacity, J/m²K.</summary>
        public double InternalHeatCapacity { get; set; }
        /// <summary>|Y12|, the periodic thermal transmittance, W/m²K.</summary>
        public double PeriodicThermalTransmittance { get; set; }
    }

    /// <summary>
    /// The heat transfer matrix method of ISO 13786 over the construction's layers.
    /// Stud and profile layers count as one homogeneous layer of their area-weighted conductivity,
    /// density and (mass-weighted) specific heat. Boundary slots: a layer that is mostly (more than
    /// half its area) a boundary slot is where the construction ends — for an exterior-zone slot
    /// (a ventilated cavity) that layer and all outside it are left out and the slot's surface
    /// resistance replaces rse; for an interior-zone slot, likewise towards the interior with rsi.
    /// Smaller boundary-slot shares count as still air.
    /// </summary>
    public static class Iso13786Calculator
    {
        public static Iso13786Result Calculate(Construction construction, double rsi, double rse, double periodHours)
        {
            if (construction == null) throw new ArgumentNullException(nameof(construction));
            if (!(periodHours > 0)) throw new ArgumentException("The period must be positive.", nameof(periodHours));
            double period = periodHours * 3600;

            var layers = construction.Layers.Where(l => l.Thickness > 0).ToList();
            var shares = layers.Select(SlotShares).ToList();
            int first = 0, last = layers.Count - 1;
            for (int k = 0; k < layers.Count; k++)
            {
                var dominant = Dominant(shares[k]);
                if (dominant?.Zone == BoundaryZone.Exterior) { first = k + 1; rse = dominant.SurfaceResistance; }
            }
            for (int k = layers.Count - 1; k >= first; k--)
            {
                var dominant = Dominant(shares[k]);
                if (dominant?.Zone == BoundaryZone.Interior) { last = k - 1; rsi = dominant.SurfaceResistance; }
            }
            if (first > last) throw new InvalidOperationException("No solid layers lie between the boundaries.");

            // Z = Zse · Z(outermost) · … · Z(innermost) · Zsi, so side 1 is the interior.
            var z = Surface(rsi);
            double r = rsi + rse;
            for (int k = last; k >= first; k--)
            {
                var (lambda, rho, c) = Average(shares[k]);
                if (!(lambda > 0)) throw new InvalidOperationException($"Layer {k + 1} has no positive conductivity.");
                r += layers[k].Thickness / lambda;
                z = Multiply(LayerMatrix(layers[k].Thickness, lambda, rho, c, period), z);
            }
            z = Multiply(Surface(rse), z);

            Complex y11 = -z[0, 0] / z[0, 1], y12 = -1 / z[0, 1];
            double lag = -y12.Phase;
            if (lag < 0) lag += 2 * Math.PI;
            return new Iso13786Result
            {
                PeriodicThermalTransmittance = y12.Magnitude,
                DecrementFactor = y12.Magnitude * r,
                TimeShiftPeriodic = lag / (2 * Math.PI) * periodHours,
                InternalAdmittance = y11.Magnitude,
                InternalHeatCapacity = period / (2 * Math.PI) * ((z[0, 0] - 1) / z[0, 1]).Magnitude
            };
        }

        /// <summary>
        /// The heat transfer matrix of a homogeneous layer: with k = (1 + i)/δ and
        /// δ = √(λT/(πρc)), Z11 = Z22 = cosh(kd), Z12 = −sinh(kd)/(λk), Z21 = −λk·sinh(kd).
        /// A layer without heat capacity is a pure resistance.
        /// </summary>
        private static Complex[,] LayerMatrix(double d, double lambda, double rho, double c, double period)
        {
            double heat = rho * c;
            if (!(heat > 0) || d / Math.Sqrt(lambda * period / (Math.PI * heat)) < 1e-6)
                return new Complex[,] { { 1, -d / lambda }, { 0, 1 } };
            double depth = Math.Sqrt(lambda * period / (Math.PI * heat));
            var k = new Complex(1, 1) / depth;
            Complex sh = Complex.Sinh(k * d), ch = Complex.Cosh(k * d);
            return new Complex[,] { { ch, -sh / (lambda * k) }, { -lambda * k * sh, ch } };
        }

        private static Complex[,] Surface(double r) => new Complex[,] { { 1, -r }, { 0, 1 } };

        private static Complex[,] Multiply(Complex[,] a, Complex[,] b) => new Complex[,]
        {
            { a[0, 0] * b[0, 0] + a[0, 1] * b[1, 0], a[0, 0] * b[0, 1] + a[0, 1] * b[1, 1] },
            { a[1, 0] * b[0, 0] + a[1, 1] * b[1, 0], a[1, 0] * b[0, 1] + a[1, 1] * b[1, 1] }
        };

        /// <summary>The boundary filling more than half the layer, if any.</summary>
        private static BoundaryCondition Dominant(List<(MaterialSlot Slot, double Share)> shares) =>
            shares.Where(s => s.Slot.IsBoundary).GroupBy(s => s.Slot.Boundary)
                .Select(group => (Boundary: group.Key, Share: group.Sum(s => s.Share)))
                .Where(b => b.Share > 0.5).Select(b => b.Boundary).FirstOrDefault();

        /// <summary>
        /// Area-weighted conductivity and density and mass-weighted specific heat (boundary slots
        /// as still air).
        /// </summary>
        internal static (double Lambda, double Rho, double C) Average(List<(MaterialSlot Slot, double Share)> shares)
        {
            double lambda = 0, rho = 0, heat = 0;
            foreach (var (slot, share) in shares)
            {
                var m = slot.MaterialOrAir;
                lambda += share * m.Conductivity;
                rho += share * m.Density;
                heat += share * m.Density * m.SpecificHeat;
            }
            return (lambda, rho, rho > 0 ? heat / rho : 0);
        }

        /// <summary>
        /// The share of a layer's area each slot fills, over one stud period (profiles sampled on
        /// a 200 × 200 grid of the period).
        /// </summary>
        internal static List<(MaterialSlot Slot, double Share)> SlotShares(Layer layer)
        {
            switch (layer)
            {
                case InhomogeneousLayer l when l.StudWidth > 0 && l.StudWidth + l.GapWidth > 0:
                    double stud = Math.Min(1, l.StudWidth / (l.StudWidth + l.GapWidth));
                    return new List<(MaterialSlot, double)> { (l.SecondarySlot, stud), (l.BaseSlot, 1 - stud) };
                case ProfileStudLayer p when p.StudWidth > 0 && p.StudWidth + p.GapWidth > 0:
                    const int samples = 200;
                    double period = p.StudWidth + p.GapWidth;
                    var counts = new Dictionary<MaterialSlot, int>();
                    for (int i = 0; i < samples; i++)
                        for (int j = 0; j < samples; j++)
                        {
                            var slot = p.SlotAt(p.StartOffset + (i + 0.5) * period / samples, (j + 0.5) * p.Thickness / samples);
                            counts[slot] = counts.TryGetValue(slot, out int c) ? c + 1 : 1;
                        }
                    return counts.Select(kv => (kv.Key, kv.Value / (double)(samples * samples))).ToList();
                default:
                    return new List<(MaterialSlot, double)> { (layer.BaseSlot, 1.0) };
            }
        }
    }
}
