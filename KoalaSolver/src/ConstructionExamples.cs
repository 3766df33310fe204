using System;
using System.Collections.Generic;

namespace KoalaSolver
{
    /// <summary>
    /// Typical constructions, exterior layer first. Framed ones span a strip of whole bays
    /// (UnitLength = spacing × bays) with each stud centred in its bay.
    /// </summary>
    public static class ConstructionExamples
    {
        private const double Inch = 0.0254;
        private static Material M(string key) => MaterialLibrary.Get(key);

        private static Construction Create(string name, double unitLength, params Layer[] layers) => new Construction
        {
            Name = name,
            UnitLength = unitLength,
            Layers = new List<Layer>(layers)
        };

        private static InhomogeneousLayer Studs(double depth, Material cavity, MaterialSlot stud, double studWidth, double spacing) =>
            new InhomogeneousLayer(depth, cavity, stud, studWidth, spacing - studWidth, (spacing - studWidth) / 2);

        private static string OnCentre(double spacing) => $"{Math.Round(spacing / Inch)}in o.c.";

        /// <summary>
        /// A US wood-framed wall: vinyl siding, OSB sheathing, nominal 2x6 or 2x8 studs with
        /// fiberglass batts, gypsum board.
        /// </summary>
        public static Construction GetUSFramingWall(string lumber, double spacing, int bays)
        {
            double depth = lumber == "2x8" ? 7.25 * Inch : 5.5 * Inch;
            return Create($"US {lumber} Wall {OnCentre(spacing)}", spacing * bays,
                new HomogeneousLayer(0.5 * Inch, M("vinyl")),
                new HomogeneousLayer(7.0 / 16 * Inch, M("osb")),
                Studs(depth, M("fiberglass"), M("timber"), 1.5 * Inch, spacing),
                new HomogeneousLayer(0.5 * Inch, M("gypsum_board")));
        }

        /// <summary>
        /// A US climate zone 6A unvented roof: shingles, plywood deck, 2x10 rafters filled with
        /// closed-cell spray foam, gypsum board.
        /// </summary>
        public static Construction GetCZ6AUnventedRoof(double spacing, int bays) =>
            Create($"US CZ6A Unvented Roof {OnCentre(spacing)}", spacing * bays,
                new HomogeneousLayer(0.25 * Inch, M("shingles")),
                new HomogeneousLayer(5.0 / 8 * Inch, M("plywood")),
                Studs(9.25 * Inch, M("ccsf"), M("timber"), 1.5 * Inch, spacing),
                new HomogeneousLayer(0.5 * Inch, M("gypsum_board")));

        /// <summary>
        /// A US climate zone 6A vented roof: shingles, plywood deck, a ventilated cavity open to the
        /// outdoor air between 2x12 rafters, fiberglass batts, a polyethylene vapour retarder and
        /// gypsum board.
        /// </summary>
        public static Construction GetCZ6AVentedRoof(double spacing, int bays)
        {
            var vent = BoundaryLibrary.GetDefaults().Find(b => b.Name == "Ventilated Cavity");
            return Create($"US CZ6A Vented Roof {OnCentre(spacing)}", spacing * bays,
                new HomogeneousLayer(0.25 * Inch, M("shingles")),
                new HomogeneousLayer(5.0 / 8 * Inch, M("plywood")),
                new InhomogeneousLayer(2 * Inch, new MaterialSlot(vent), M("timber"), 1.5 * Inch, spacing - 1.5 * Inch, (spacing - 1.5 * Inch) / 2),
                Studs(9.25 * Inch, M("fiberglass"), M("timber"), 1.5 * Inch, spacing),
                new HomogeneousLayer(0.006 * Inch, M("pe_foil")),
                new HomogeneousLayer(0.5 * Inch, M("gypsum_board")));
        }

        /// <summary>
        /// A European timber-frame wall: render on wood fibre board, 60×160 studs with mineral wool,
        /// OSB as the airtight layer, gypsum board.
        /// </summary>
        public static Construction GetMetricTimberFrameWall(double spacing, int bays) =>
            Create($"Timber Frame Wall {spacing * 1000:F0} mm", spacing * bays,
                new HomogeneousLayer(0.010, M("render")),
                new HomogeneousLayer(0.060, M("wood_fibre")),
                Studs(0.160, M("mineral_wool"), M("timber"), 0.060, spacing),
                new HomogeneousLayer(0.015, M("osb")),
                new HomogeneousLayer(0.0125, M("gypsum_board")));

        /// <summary>
        /// A European pitched roof between rafters: wood fibre sarking board, 80×200 rafters with
        /// mineral wool, OSB, gypsum board.
        /// </summary>
        public static Construction GetMetricTimberRoof(double spacing, int bays) =>
            Create($"Timber Rafter Roof {spacing * 1000:F0} mm", spacing * bays,
                new HomogeneousLayer(0.022, M("wood_fibre")),
                Studs(0.200, M("mineral_wool"), M("timber"), 0.080, spacing),
                new HomogeneousLayer(0.015, M("osb")),
                new HomogeneousLayer(0.0125, M("gypsum_board")));

        /// <summary>
        /// A masonry wall with external insulation (ETICS): render, EPS, brick, gypsum plaster.
        /// </summary>
        public static Construction GetMetricMasonryWall() =>
            Create("Masonry Wall with ETICS", 1.0,
                new HomogeneousLayer(0.010, M("render")),
                new HomogeneousLayer(0.140, M("eps")),
                new HomogeneousLayer(0.175, M("brick")),
                new HomogeneousLayer(0.015, M("gypsum_plaster")));

        /// <summary>
        /// A concrete slab floor over an unheated basement, heat flowing down: XPS below the slab,
        /// reinforced concrete, EPS impact insulation, screed, tiles.
        /// </summary>
        public static Construction GetMetricConcreteSlabFloor() =>
            Create("Concrete Slab Floor", 1.0,
                new HomogeneousLayer(0.080, M("xps")),
                new HomogeneousLayer(0.200, M("concrete")),
                new HomogeneousLayer(0.040, M("eps")),
                new HomogeneousLayer(0.060, M("screed")),
                new HomogeneousLayer(0.010, M("tiles")));

        /// <summary>
        /// The construction shown at start: one bay of a timber-frame wall.
        /// </summary>
        public static Construction GetDefaultConstruction() =>
            Create("Default Wall", 0.625,
                new HomogeneousLayer(0.015, M("osb")),
                Studs(0.160, M("mineral_wool"), M("timber"), 0.060, 0.625),
                new HomogeneousLayer(0.0125, M("gypsum_board")));
    }
}
