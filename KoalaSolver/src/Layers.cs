using System;
using Newtonsoft.Json;

namespace KoalaSolver
{
    /// <summary>
    /// What fills a region of a layer: a material, or a boundary condition (the region is then
    /// air of that boundary, such as a ventilated cavity open to the outdoor air).
    /// </summary>
    public class MaterialSlot
    {
        public Material? Material { get; set; }
        public BoundaryCondition Boundary { get; set; }

        [JsonIgnore]
        public bool IsBoundary => Boundary != null;

        public MaterialSlot() { }

        public MaterialSlot(Material material)
        {
            Material = material;
        }

        public MaterialSlot(BoundaryCondition boundary)
        {
            Boundary = boundary;
        }

        public static implicit operator MaterialSlot(Material material) => new MaterialSlot(material);

        /// <summary>
        /// The material of the slot; a boundary slot counts as still air.
        /// </summary>
        [JsonIgnore]
        public Material MaterialOrAir => Material ?? KoalaSolver.Material.AirExterior;
    }

    /// <summary>
    /// One layer of a construction, exterior side first. Thickness in m.
    /// </summary>
    [JsonObject]
    public abstract class Layer
    {
        public double Thickness { get; set; }
        public MaterialSlot BaseSlot { get; set; }

        [JsonIgnore]
        public Material BaseMaterial => BaseSlot.MaterialOrAir;

        protected Layer(double thickness, MaterialSlot baseSlot)
        {
            Thickness = thickness;
            BaseSlot = baseSlot;
        }

        /// <summary>
        /// The slot at a point of the layer: x across the construction's width, y through the layer
        /// from its exterior face (both in m).
        /// </summary>
        public abstract MaterialSlot SlotAt(double x, double y);

        /// <summary>
        /// The position of x within its stud period (studs repeating every stud + gap from offset
        /// on), measured from the start of the stud: 0 … period.
        /// </summary>
        public static double PositionInPeriod(double x, double offset, double stud, double gap)
        {
            double period = stud + gap;
            if (period <= 0) return double.MaxValue;
            double u = (x - offset) % period;
            return u < 0 ? u + period : u;
        }
    }

    public class HomogeneousLayer : Layer
    {
        public HomogeneousLayer(double thickness, MaterialSlot baseSlot) : base(thickness, baseSlot) { }

        public override MaterialSlot SlotAt(double x, double y) => BaseSlot;
    }

    /// <summary>
    /// Studs of the secondary slot, StudWidth wide, repeating every StudWidth + GapWidth across the
    /// width from StartOffset on; the gaps hold the base slot.
    /// </summary>
    public class InhomogeneousLayer : Layer
    {
        public MaterialSlot SecondarySlot { get; set; }
        public double StudWidth { get; set; }
        public double GapWidth { get; set; }
        public double StartOffset { get; set; }

        [JsonIgnore]
        public Material SecondaryMaterial => SecondarySlot.MaterialOrAir;

        public InhomogeneousLayer(double thickness, MaterialSlot baseSlot, MaterialSlot secondarySlot, double studWidth, double gapWidth, double startOffset)
            : base(thickness, baseSlot)
        {
            SecondarySlot = secondarySlot;
            StudWidth = studWidth;
            GapWidth = gapWidth;
            StartOffset = startOffset;
        }

        public override MaterialSlot SlotAt(double x, double y) =>
            PositionInPeriod(x, StartOffset, StudWidth, GapWidth) < StudWidth ? SecondarySlot : BaseSlot;
    }

    public enum StudProfileType { I, L, C, O, T }

    public enum ProfileRotation
    {
        R0 = 0,
        R90 = 90,
        R180 = 180,
        R270 = 270
    }

    /// <summary>
    /// Studs whose box (StudWidth × Thickness) holds a profile of the secondary slot, the rest of
    /// the box the infill slot; the gaps between the boxes hold the base slot.
    /// </summary>
    public class ProfileStudLayer : Layer
    {
        public MaterialSlot SecondarySlot { get; set; }
        public MaterialSlot InfillSlot { get; set; }
        public double StudWidth { get; set; }
        public double GapWidth { get; set; }
        public double StartOffset { get; set; }
        public StudProfileType ProfileType { get; set; }
        public double FlangeThickness { get; set; }
        public double WebThickness { get; set; }
        public ProfileRotation Rotation { get; set; }
        public bool FlipX { get; set; }
        public bool FlipY { get; set; }

        public ProfileStudLayer(double thickness, MaterialSlot baseSlot, MaterialSlot secondarySlot, MaterialSlot infillSlot, StudProfileType profileType,
            double studWidth, double gapWidth, double flangeThickness, double webThickness, double startOffset)
            : base(thickness, baseSlot)
        {
            SecondarySlot = secondarySlot;
            InfillSlot = infillSlot;
            StudWidth = studWidth;
            GapWidth = gapWidth;
            StartOffset = startOffset;
            ProfileType = profileType;
            FlangeThickness = flangeThickness;
            WebThickness = webThickness;
        }

        [JsonIgnore]
        public Material SecondaryMaterial => SecondarySlot.MaterialOrAir;

        public override MaterialSlot SlotAt(double x, double y)
        {
            double u = PositionInPeriod(x, StartOffset, StudWidth, GapWidth);
            if (u >= StudWidth) return BaseSlot;
            // The profile helper's y runs from the bottom of the box, here the interior face.
            return StudProfileHelper.IsProfileAt(ProfileType, u, Thickness - y, StudWidth, Thickness, FlangeThickness, WebThickness, Rotation, FlipX, FlipY)
                ? SecondarySlot : InfillSlot;
        }

        /// <summary>
        /// The layer's own R (m²K/W) over one stud period: parallel paths through the thickness, each
        /// path's resistance summed along it.
        /// </summary>
        public double CalculateRValue()
        {
            const int columns = 200, rows = 200;
            double period = StudWidth + GapWidth;
            double conductance = 0;
            for (int i = 0; i < columns; i++)
            {
                double x = StartOffset + (i + 0.5) * period / columns;
                double r = 0;
                for (int j = 0; j < rows; j++)
                    r += Thickness / rows / SlotAt(x, (j + 0.5) * Thickness / rows).MaterialOrAir.Conductivity;
                conductance += 1.0 / r / columns;
            }
            return 1.0 / conductance;
        }
    }

    /// <summary>
    /// The shapes of the profiles in their stud box: width along x, height along y (y from the
    /// bottom). Flanges are strips FlangeThickness high across the box; webs are strips
    /// WebThickness wide through its height.
    /// </summary>
    public static class StudProfileHelper
    {
        public static bool IsProfileAt(StudProfileType type, double relX, double relY, double width, double height,
            double flange, double web, ProfileRotation rotation, bool flipX, bool flipY)
        {
            double x = flipX ? width - relX : relX;
            double y = flipY ? height - relY : relY;
            // Turn the point back by the rotation, so the profile is tested in its own frame.
            double w = width, h = height;
            switch (rotation)
            {
                case ProfileRotation.R90: (x, y) = (y, width - x); (w, h) = (height, width); break;
                case ProfileRotation.R180: (x, y) = (width - x, height - y); break;
                case ProfileRotation.R270: (x, y) = (height - y, x); (w, h) = (height, width); break;
            }
            if (x < 0 || x > w || y < 0 || y > h) return false;

            bool bottom = y <= flange;
            bool top = y >= h - flange;
            bool left = x <= web;
            bool right = x >= w - web;
            bool centre = Math.Abs(x - w / 2) <= web / 2;
            return type switch
            {
                StudProfileType.I => bottom || top || centre,
                StudProfileType.C => bottom || top || left,
                StudProfileType.L => bottom || left,
                StudProfileType.T => top || centre,
                StudProfileType.O => bottom || top || left || right,
                _ => false
            };
        }

        /// <summary>
        /// The share of the stud box (studWidth × thickness) that the profile fills.
        /// </summary>
        public static double CalculateProfileAreaFraction(StudProfileType type, double thickness, double studWidth, double flange, double web)
        {
            if (thickness <= 0 || studWidth <= 0) return 0;
            double f = Math.Min(flange, thickness / 2), wb = Math.Min(web, studWidth);
            double area = type switch
            {
                StudProfileType.I or StudProfileType.C => 2 * f * studWidth + wb * (thickness - 2 * f),
                StudProfileType.L or StudProfileType.T => f * studWidth + wb * (thickness - f),
                StudProfileType.O => 2 * f * studWidth + 2 * Math.Min(web, studWidth / 2) * (thickness - 2 * f),
                _ => 0
            };
            return area / (studWidth * thickness);
        }
    }
}
