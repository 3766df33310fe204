/*
 * Describes the air on either side of a construction as a named boundary with temperature, surface
 * resistance, humidity, display colour and an interior or exterior zone, and supplies six preset
 * boundaries. Construction.StripResistance reads Zone and SurfaceResistance when a layer slot is a
 * boundary, and Glaser2D turns Temperature and RelativeHumidity into the vapour pressure held at
 * that boundary's faces.
 */
using System.Collections.Generic;

namespace KoalaSolver
{
    /// <summary>
    /// At an Interior boundary slot a strip's resistance ends, adding the slot's surface
    /// resistance; at an Exterior one it restarts from that surface resistance.
    /// </summary>
    public enum BoundaryZone
    {
        Interior,
        Exterior
    }

    /// <summary>
    /// Air on one side of a construction: its temperature, the surface resistance between it and
    /// the surface it touches, and its relative humidity.
    /// </summary>
    public class BoundaryCondition
    {
        public string Name { get; set; }
        /// <summary>Air temperature, °C.</summary>
        public double Temperature { get; set; }
        /// <summary>Surface resistance, m²K/W.</summary>
        public double SurfaceResistance { get; set; }
        /// <summary>Relative humidity, %.</summary>
        public double RelativeHumidity { get; set; }
        public string Color { get; set; }
        public BoundaryZone Zone { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Zone is not set here, so it stays Interior (the enum's first member) unless an
        /// initializer sets it, as every preset does.
        /// </summary>
        public BoundaryCondition(string name, double temperature, double surfaceResistance, double relativeHumidity, string color)
        {
            Name = name;
            Temperature = temperature;
            SurfaceResistance = surfaceResistance;
            RelativeHumidity = relativeHumidity;
            Color = color;
        }

        /// <summary>
        /// Lists and pickers showing a boundary display only its name.
        /// </summary>
        public override string ToString() => Name;
    }

    /// <summary>
    /// The built-in boundary conditions, with the surface resistances of ISO 6946.
    /// </summary>
    public static class BoundaryLibrary
    {
        /// <summary>
        /// Builds new objects on each call, so changing a returned boundary does not alter later
        /// calls; callers find presets by Name, such as "Ventilated Cavity".
        /// </summary>
        public static List<BoundaryCondition> GetDefaults() => new List<BoundaryCondition>
        {
            new BoundaryCondition("Interior (Horizontal Flow)", 20, 0.13, 50, "#FF9966") { Zone = BoundaryZone.Interior, Description = "Heated room, walls (Rsi 0.13)" },
            new BoundaryCondition("Interior (Upward Flow)", 20, 0.10, 50, "#FF7F50") { Zone = BoundaryZone.Interior, Description = "Heated room, roofs and ceilings (Rsi 0.10)" },
            new BoundaryCondition("Interior (Downward Flow)", 20, 0.17, 50, "#FFB38A") { Zone = BoundaryZone.Interior, Description = "Heated room, floors (Rsi 0.17)" },
            new BoundaryCondition("Exterior", -10, 0.04, 80, "#6FA8DC") { Zone = BoundaryZone.Exterior, Description = "Outdoor air, winter design (Rse 0.04)" },
            new BoundaryCondition("Ventilated Cavity", -10, 0.13, 80, "#9FC5E8") { Zone = BoundaryZone.Exterior, Description = "Well-ventilated air layer open to outdoor air (Rs 0.13)" },
            new BoundaryCondition("Unheated Space", 5, 0.13, 70, "#A4C2A8") { Zone = BoundaryZone.Exterior, Description = "Unheated basement or attic (Rs 0.13)" }
        };
    }
}
