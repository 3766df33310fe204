using System;
using System.Collections.Generic;
using System.Linq;
using KoalaSolver.Serialization;
using Newtonsoft.Json;

namespace KoalaSolver
{
    /// <summary>
    /// A cross-section of a wall, roof or floor: its layers from the exterior to the interior over a
    /// strip UnitLength wide (m), and the air on both sides.
    /// </summary>
    public class Construction
    {
        private const string FormatName = "KoalaConstruction";

        public string Name { get; set; } = "Construction";
        public double UnitLength { get; set; } = 1.0;
        public double TargetElementSize { get; set; } = 0.005;

        [JsonProperty(ItemTypeNameHandling = TypeNameHandling.Auto)]
        public List<Layer> Layers { get; set; } = new List<Layer>();

        public double OutdoorTemperature { get; set; } = -10;
        public double IndoorTemperature { get; set; } = 20;
        public double Rse { get; set; } = 0.04;
        public double Rsi { get; set; } = 0.13;
        public double OutdoorRelativeHumidity { get; set; } = 80;
        public double IndoorRelativeHumidity { get; set; } = 50;

        /// <summary>
        /// The estimated U-value (W/m²K) by parallel paths: the width is cut where any layer changes
        /// material, and each strip's resistance runs from the exterior air to the interior air.
        /// A strip that meets a boundary slot starts (exterior zone) or ends (interior zone) there.
        /// </summary>
        public double CalculateUValue()
        {
            if (UnitLength <= 0) return 0;
            var cuts = new SortedSet<double> { 0, UnitLength };
            foreach (var layer in Layers)
            {
                (double stud, double gap, double offset, int parts) = layer switch
                {
                    InhomogeneousLayer l => (l.StudWidth, l.GapWidth, l.StartOffset, 1),
                    ProfileStudLayer p => (p.StudWidth, p.GapWidth, p.StartOffset, 40),
                    _ => (0.0, 0.0, 0.0, 0)
                };
                double period = stud + gap;
                if (parts == 0 || period <= 0) continue;
                double first = offset - Math.Ceiling(offset / period) * period;
                for (double start = first; start < UnitLength; start += period)
                    for (int k = 0; k <= parts; k++)
                    {
                        double x = start + stud * k / parts;
                        if (x > 0 && x < UnitLength) cuts.Add(x);
                    }
            }

            double conductance = 0, previous = 0;
            foreach (double x in cuts.Skip(1))
            {
                conductance += (x - previous) / StripResistance((previous + x) / 2);
                previous = x;
            }
            return conductance / UnitLength;
        }

        private double StripResistance(double x)
        {
            const int samples = 100;
            double r = Rse;
            foreach (var layer in Layers)
            {
                var slot = layer.SlotAt(x, layer.Thickness / 2);
                if (slot.IsBoundary)
                {
                    if (slot.Boundary.Zone == BoundaryZone.Interior) return r + slot.Boundary.SurfaceResistance;
                    r = slot.Boundary.SurfaceResistance;
                }
                else if (layer is ProfileStudLayer)
                {
                    for (int j = 0; j < samples; j++)
                        r += layer.Thickness / samples / layer.SlotAt(x, (j + 0.5) * layer.Thickness / samples).MaterialOrAir.Conductivity;
                }
                else r += layer.Thickness / slot.MaterialOrAir.Conductivity;
            }
            return r + Rsi;
        }

        public void Save(string path) => KoalaJson.SaveToFile(path, FormatName, 1, this);

        public static Construction Load(string path) => KoalaJson.LoadFromFile<Construction>(path);

        /// <summary>A deep copy through the file format, for a run on another thread.</summary>
        public Construction Clone() => KoalaJson.LoadFromString<Construction>(KoalaJson.Serialize(FormatName, 1, this));
    }

    public static class UnitConversions
    {
        public static double CToF(double c) => c * 9.0 / 5.0 + 32.0;
        public static double FToC(double f) => (f - 32.0) * 5.0 / 9.0;
    }
}
