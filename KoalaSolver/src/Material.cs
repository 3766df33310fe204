/*
 * Defines the immutable material record used throughout the solver and the built-in catalogue it
 * is looked up in. A Material's properties are set only through its constructor, which
 * Newtonsoft.Json also uses when loading. The named shortcuts such as Brick each resolve a key
 * through MaterialLibrary.Get, which searches a freshly built DefaultMaterials list for that exact
 * key.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace KoalaSolver
{
    /// <summary>
    /// The pattern drawn over a material's colour in pictures and previews.
    /// </summary>
    public enum HatchStyle
    {
        /// <summary>
        /// Under KoalaJson's settings, which add no enum converter, a HatchStyle is written as its
        /// number, so the order of these members is part of saved files.
        /// </summary>
        Solid,
        Diagonal,
        CrossHatch,
        Horizontal,
        Vertical,
        Brick,
        Insulation,
        Wood,
        Concrete,
        Dots
    }

    /// <summary>
    /// A building material with its thermal and vapour properties, in SI units.
    /// </summary>
    public struct Material
    {
        /// <summary>
        /// Shown by ToString. Together with Color and HatchStyle, it also decides which regions and
        /// legend entries the exported pictures merge.
        /// </summary>
        public string Name { get; }
        /// <summary>Thermal conductivity λ, W/(m·K).</summary>
        public double Conductivity { get; }
        /// <summary>Density ρ, kg/m³.</summary>
        public double Density { get; }
        /// <summary>Specific heat capacity c, J/(kg·K).</summary>
        public double SpecificHeat { get; }
        /// <summary>Colour as a hex string such as "#C0504D".</summary>
        public string Color { get; }
        /// <summary>
        /// Matched by MaterialLibrary.Get with exact, case-sensitive string equality; every key in
        /// the catalogue is distinct.
        /// </summary>
        public string Key { get; }
        public HatchStyle HatchStyle { get; }
        /// <summary>Water vapour diffusion resistance factor μ (dimensionless).</summary>
        public double Mu { get; }

        /// <summary>
        /// Newtonsoft.Json binds the saved properties to these parameters by name, because the
        /// get-only properties cannot be set after construction.
        /// </summary>
        [JsonConstructor]
        public Material(string name, double conductivity, double density, double specificHeat, string color, string key, HatchStyle hatchStyle, double mu)
        {
            // Every value is stored as given and none is range-checked, so a zero or negative
            // conductivity or density reaches the calculations unchanged.
            Name = name;
            Conductivity = conductivity;
            Density = density;
            SpecificHeat = specificHeat;
            Color = color;
            Key = key;
            HatchStyle = hatchStyle;
            Mu = mu;
        }

        /// <summary>
        /// Lets lists and text show the material by name; it returns null for a default(Material).
        /// </summary>
        public override string ToString() => Name;

        /// <summary>
        /// Each shortcut rebuilds and searches the whole catalogue on every read. A key with no
        /// entry gives default(Material), whose strings are null and whose numbers are all zero.
        /// </summary>
        public static Material Brick => MaterialLibrary.Get("brick");
        public static Material Insulation => MaterialLibrary.Get("insulation");
        public static Material Timber => MaterialLibrary.Get("timber");
        public static Material MineralWool => MaterialLibrary.Get("mineral_wool");
        public static Material Steel => MaterialLibrary.Get("steel");
        /// <summary>
        /// The still-air entry, which MaterialSlot.MaterialOrAir returns for boundary slots and for
        /// slots without a material.
        /// </summary>
        public static Material AirExterior => MaterialLibrary.Get("air");
    }

    /// <summary>
    /// The built-in materials, with design values after ISO 10456 and the ASHRAE handbook.
    /// </summary>
    public static class MaterialLibrary
    {
        /// <summary>
        /// Expression-bodied, so each read builds a new list of new values; changing the returned
        /// list never alters the catalogue or what Get returns.
        /// </summary>
        public static List<Material> DefaultMaterials => new List<Material>
        {
            new Material("Brick Masonry", 0.77, 1800, 1000, "#B5523B", "brick", HatchStyle.Brick, 10),
            new Material("Concrete (Reinforced)", 2.3, 2400, 1000, "#A9A9A9", "concrete", HatchStyle.Concrete, 80),
            new Material("Lightweight Concrete Block", 0.35, 1000, 1000, "#BDB6A8", "lw_concrete", HatchStyle.Concrete, 6),
            new Material("Cement Screed", 1.4, 2000, 1000, "#C8C8C0", "screed", HatchStyle.Dots, 50),
            new Material("Cement-Lime Render", 1.0, 1800, 1000, "#E8E2D0", "render", HatchStyle.Dots, 20),
            new Material("Gypsum Plaster", 0.4, 1000, 1000, "#F2EFE6", "gypsum_plaster", HatchStyle.Dots, 10),
            new Material("Gypsum Board", 0.25, 900, 1000, "#F5F5F0", "gypsum_board", HatchStyle.Solid, 10),
            new Material("Timber (Softwood)", 0.13, 500, 1600, "#D2A064", "timber", HatchStyle.Wood, 50),
            new Material("OSB", 0.13, 650, 1700, "#C89B5A", "osb", HatchStyle.Wood, 50),
            new Material("Plywood", 0.13, 500, 1600, "#D8B27A", "plywood", HatchStyle.Wood, 100),
            new Material("Wood Fibre Board", 0.045, 160, 2100, "#9C7A4E", "wood_fibre", HatchStyle.Insulation, 5),
            new Material("Insulation (Generic)", 0.04, 30, 1030, "#F7E37A", "insulation", HatchStyle.Insulation, 1),
            new Material("Mineral Wool", 0.035, 30, 1030, "#F2D55C", "mineral_wool", HatchStyle.Insulation, 1),
            new Material("Fiberglass Batt", 0.04, 12, 840, "#F7B7C8", "fiberglass", HatchStyle.Insulation, 1),
            new Material("Cellulose (Blown)", 0.04, 50, 2000, "#BFAE8E", "cellulose", HatchStyle.Insulation, 2),
            new Material("EPS", 0.035, 20, 1450, "#FFFFFF", "eps", HatchStyle.Insulation, 60),
            new Material("XPS", 0.034, 35, 1450, "#8FC8E8", "xps", HatchStyle.Insulation, 150),
            new Material("Polyisocyanurate (PIR)", 0.024, 30, 1400, "#E8D8A0", "pir", HatchStyle.Insulation, 60),
            new Material("Closed-Cell Spray Foam", 0.024, 32, 1500, "#F0E68C", "ccsf", HatchStyle.Insulation, 60),
            new Material("Open-Cell Spray Foam", 0.037, 8, 1500, "#FAF3C8", "ocsf", HatchStyle.Insulation, 3),
            new Material("Steel", 50, 7800, 450, "#607080", "steel", HatchStyle.CrossHatch, 1e6),
            new Material("Aluminium", 160, 2800, 880, "#B0B8C0", "aluminium", HatchStyle.CrossHatch, 1e6),
            new Material("Vinyl Siding (PVC)", 0.17, 1390, 900, "#E6E6E6", "vinyl", HatchStyle.Horizontal, 50000),
            new Material("Asphalt Shingles", 0.15, 1100, 1260, "#4A4A4A", "shingles", HatchStyle.Horizontal, 30000),
            new Material("Bitumen Membrane", 0.23, 1100, 1000, "#2F2F2F", "bitumen", HatchStyle.Solid, 50000),
            new Material("Polyethylene Vapour Barrier", 0.33, 920, 2200, "#6FA8DC", "pe_foil", HatchStyle.Solid, 100000),
            new Material("Ceramic Tiles", 1.3, 2300, 840, "#D9CBB5", "tiles", HatchStyle.Vertical, 200),
            new Material("Air (Still)", 0.025, 1.23, 1008, "#E0F4FF", "air", HatchStyle.Solid, 1)
        };

        /// <summary>
        /// The built-in material with this key.
        /// </summary>
        public static Material Get(string key) => DefaultMaterials.Find(m => m.Key == key);
    }
}
