/*
 * Unit and color helpers. They classify a document's model units as imperial, copy that choice
 * into the Koala session unit settings, parse six-digit hex colors and map a value onto a
 * blue-to-red color ramp.
 */
using Rhino;
using System.Drawing;

namespace KoalaRh
{
    public static class KoalaUtils
    {
        /// <summary>
        /// Only the six listed units count as imperial; every other unit system and a null document
        /// give false.
        /// </summary>
        public static bool IsImperial(RhinoDoc doc)
        {
            if (doc == null) return false;
            
            var units = doc.ModelUnitSystem;
            return units == Rhino.UnitSystem.Inches ||
                   units == Rhino.UnitSystem.Feet ||
                   units == Rhino.UnitSystem.Yards ||
                   units == Rhino.UnitSystem.Miles ||
                   units == Rhino.UnitSystem.Mils ||
                   units == Rhino.UnitSystem.Microinches;
        }

        /// <summary>
        /// Sets the session unit system from the model units: imperial models use Imperial, all others
        /// Metric. A null document leaves it unchanged.
        /// </summary>
        public static void SyncUnitSettings(RhinoDoc doc)
        {
            if (doc == null) return;
            bool imp = IsImperial(doc);
            Koala.UnitSettings.SetSessionSystem(
                imp ? Koala.UnitSysEnum.Imperial : Koala.UnitSysEnum.Metric
            );
        }

        /// <summary>
        /// Accepts exactly six hex digits after any leading '#'; null, empty, wrong-length or
        /// non-hex input gives gray. Example: "#FF8000" gives (255, 128, 0).
        /// </summary>
        public static System.Drawing.Color ColorFromHex(string hex)
        {
            if (string.IsNullOrEmpty(hex)) return System.Drawing.Color.Gray;
            try
            {
                string cleanHex = hex.TrimStart('#');
                if (cleanHex.Length == 6)
                {
                    int r = System.Convert.ToInt32(cleanHex.Substring(0, 2), 16);
                    int g = System.Convert.ToInt32(cleanHex.Substring(2, 2), 16);
                    int b = System.Convert.ToInt32(cleanHex.Substring(4, 2), 16);
                    return System.Drawing.Color.FromArgb(r, g, b);
                }
                return System.Drawing.Color.Gray;
            }
            catch
            {
                return System.Drawing.Color.Gray;
            }
        }

        /// <summary>
        /// Linear ramp from blue at min to red at max, with green added only in the band strictly
        /// between 0.25 and 0.75.
        /// </summary>
        public static System.Drawing.Color GetTurboColor(double val, double min, double max)
        {
            // When min equals max the division yields NaN or infinity; a NaN counts as min.
            double t = (val - min) / (max - min);
            if (t < 0 || double.IsNaN(t)) t = 0;
            if (t > 1) t = 1;
            
            // Example: t = 0.5 gives r = 127, b = 127 and, at distance 0 from the middle, g = 255;
            // at exactly 0.25 or 0.75 green is 0.
            int r = (int)(255 * t);
            int b = (int)(255 * (1 - t));
            int g = 0;
            
            if (t > 0.25 && t < 0.75)
            {
                double mid = 0.5;
                double dist = System.Math.Abs(t - mid);
                g = (int)(255 * (1 - dist * 4));
            }
            
            return System.Drawing.Color.FromArgb(r, g, b);
        }
    }
}
