using System;
using SkiaSharp;

namespace KoalaSolver
{
    /// <summary>
    /// Maps a value within a range to a colour of one of the colormaps, by linear interpolation
    /// between a few evenly spaced control colours.
    /// </summary>
    public static class ColorMapper
    {
        private static readonly uint[] Viridis = { 0x440154, 0x3B528B, 0x21918C, 0x5EC962, 0xFDE725 };
        private static readonly uint[] Magma = { 0x000004, 0x3B0F70, 0x8C2981, 0xDE4968, 0xFE9F6D, 0xFCFDBF };
        // Dry (sand) to wet (deep blue).
        private static readonly uint[] Humidity = { 0x8C510A, 0xDFC27D, 0xF6E8C3, 0x80CDC1, 0x2166AC, 0x053061 };
        private static readonly uint[] Rainbow = { 0x0000FF, 0x00FFFF, 0x00FF00, 0xFFFF00, 0xFF0000 };
        private static readonly uint[] Bluescale = { 0xF7FBFF, 0xC6DBEF, 0x6BAED6, 0x2171B5, 0x08306B };
        private static readonly uint[] Bones = { 0x000000, 0x545474, 0xA7C7C7, 0xFFFFFF };

        /// <summary>
        /// The colour of <paramref name="value"/> on <paramref name="colormap"/>, with
        /// <paramref name="min"/> at the map's first colour and <paramref name="max"/> at its last;
        /// values outside the range take the end colours, an empty range the middle one.
        /// </summary>
        public static SKColor GetColor(double value, double min, double max, Colormap colormap)
        {
            uint[] stops = colormap switch
            {
                Colormap.Magma => Magma,
                Colormap.Humidity => Humidity,
                Colormap.Rainbow => Rainbow,
                Colormap.Bluescale => Bluescale,
                Colormap.Bones => Bones,
                _ => Viridis
            };
            double t = Math.Abs(max - min) < 1e-12 ? 0.5 : (value - min) / (max - min);
            t = double.IsNaN(t) ? 0 : Math.Clamp(t, 0, 1) * (stops.Length - 1);
            int i = Math.Min((int)t, stops.Length - 2);
            double f = t - i;
            byte Channel(int shift)
            {
                double a = (stops[i] >> shift) & 0xFF, b = (stops[i + 1] >> shift) & 0xFF;
                return (byte)Math.Round(a + (b - a) * f);
            }
            return new SKColor(Channel(16), Channel(8), Channel(0));
        }
    }
}
