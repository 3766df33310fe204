using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace KoalaSolver
{
    /// <summary>
    /// Writes a construction as EnergyPlus input: one Material object per layer and a
    /// Construction object listing them from the outside in.
    /// </summary>
    public static class IdfExporter
    {
        /// <summary>
        /// The IDF text. Homogeneous layers keep their material's values. Stud and profile layers
        /// get area-weighted density and mass-weighted specific heat, and a conductivity equivalent
        /// to their own parallel-path resistance; boundary slots are written as still air. When
        /// simulatedU is given, the conductivities of those layers and of homogeneous boundary-slot
        /// layers are scaled together so that 1/(Rsi + Σ d/λ + Rse) equals simulatedU (the solid
        /// homogeneous layers kept as they are). Layers without positive thickness are left out.
        /// </summary>
        public static string ToIdf(Construction construction, double? simulatedU)
        {
            if (construction == null) throw new ArgumentNullException(nameof(construction));
            var layers = construction.Layers.Where(l => l.Thickness > 0).ToList();
            if (layers.Count == 0) throw new InvalidOperationException("The construction has no layer to export.");

            var lambdas = new double[layers.Count];
            var ownR = new double[layers.Count];
            double fixedR = construction.Rsi + construction.Rse, variableR = 0;
            for (int k = 0; k < layers.Count; k++)
            {
                var layer = layers[k];
                double r = layer switch
                {
                    HomogeneousLayer h => h.Thickness / h.BaseMaterial.Conductivity,
                    ProfileStudLayer p when p.StudWidth + p.GapWidth > 0 => p.CalculateRValue(),
                    _ => layer.Thickness / Iso13786Calculator.Average(Iso13786Calculator.SlotShares(layer)).Lambda
                };
                if (!(r > 0) || double.IsInfinity(r)) throw new InvalidOperationException($"Layer {k + 1} has no finite positive resistance.");
                ownR[k] = r;
                if (IsAdjusted(layer)) variableR += r; else fixedR += r;
            }

            // A U-value that is not positive (no heat flow was simulated) cannot be matched.
            if (!(simulatedU > 0) || double.IsInfinity(simulatedU.Value)) simulatedU = null;
            double scale = 1;
            if (simulatedU is double u && variableR > 0)
            {
                double needed = 1 / u - fixedR;
                if (!(needed > 0))
                    throw new InvalidOperationException($"A U-value of {u:F3} W/m²K is above what the homogeneous layers alone allow.");
                scale = needed / variableR;
            }
            for (int k = 0; k < layers.Count; k++)
                lambdas[k] = layers[k].Thickness / (IsAdjusted(layers[k]) ? ownR[k] * scale : ownR[k]);

            var inv = CultureInfo.InvariantCulture;
            string construct = Clean(construction.Name);
            var names = new List<string>();
            var sb = new StringBuilder();
            sb.AppendLine($"! {construct}: exported by Koala");
            if (simulatedU.HasValue && variableR > 0)
                sb.AppendLine($"! Stud and profile layers: equivalent conductivities for U = {simulatedU.Value.ToString("0.####", inv)} W/m2-K (2-D simulation, Rsi {construction.Rsi.ToString(inv)}, Rse {construction.Rse.ToString(inv)})");
            sb.AppendLine();
            for (int k = 0; k < layers.Count; k++)
            {
                var layer = layers[k];
                var (_, rho, c) = Iso13786Calculator.Average(Iso13786Calculator.SlotShares(layer));
                var secondary = layer switch { InhomogeneousLayer l => l.SecondarySlot, ProfileStudLayer p => p.SecondarySlot, _ => null };
                string name = $"{Truncate(construct, 50)} L{k + 1} {SlotName(layer.BaseSlot)}{(secondary == null ? "" : " + " + SlotName(secondary))}";
                name = Truncate(name, 100);
                names.Add(name);
                sb.AppendLine("Material,");
                Field(sb, name, "Name");
                Field(sb, Roughness(layer.BaseMaterial), "Roughness");
                Field(sb, layer.Thickness.ToString("R", inv), "Thickness {m}");
                Field(sb, lambdas[k].ToString("R", inv), "Conductivity {W/m-K}");
                Field(sb, Math.Max(rho, 0.001).ToString("R", inv), "Density {kg/m3}");
                Field(sb, Math.Max(c, 100).ToString("R", inv), "Specific Heat {J/kg-K}", true);
                sb.AppendLine();
            }
            sb.AppendLine("Construction,");
            Field(sb, Truncate(construct, 100), "Name");
            for (int k = 0; k < names.Count; k++)
                Field(sb, names[k], k == 0 ? "Outside Layer" : $"Layer {k + 1}", k == names.Count - 1);
            return sb.ToString();
        }

        /// <summary>The layers whose conductivity a simulated U-value sets: stud, profile and boundary-slot layers.</summary>
        private static bool IsAdjusted(Layer layer) => !(layer is HomogeneousLayer) || layer.BaseSlot.IsBoundary;

        private static void Field(StringBuilder sb, string value, string comment, bool last = false) =>
            sb.AppendLine($"  {(value + (last ? ";" : ",")).PadRight(40)} !- {comment}");

        /// <summary>IDF names may not hold the field and object separators or the comment mark.</summary>
        private static string Clean(string name) =>
            string.IsNullOrWhiteSpace(name) ? "Koala" : new string(name.Select(ch => ch == ',' || ch == ';' || ch == '!' || char.IsControl(ch) ? ' ' : ch).ToArray()).Trim();

        private static string SlotName(MaterialSlot slot) => Clean(slot.IsBoundary ? slot.Boundary.Name : slot.MaterialOrAir.Name);

        private static string Truncate(string s, int length) => s.Length <= length ? s : s.Substring(0, length).TrimEnd();

        private static string Roughness(Material m) => m.HatchStyle switch
        {
            HatchStyle.Brick or HatchStyle.Concrete or HatchStyle.Dots => "Rough",
            HatchStyle.CrossHatch => "Smooth",
            _ => "MediumRough"
        };
    }
}
