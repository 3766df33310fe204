using System;
using SkiaSharp;

namespace KoalaSolver
{
    /// <summary>
    /// Draws a material's hatch pattern (in the section-drawing tradition) over its fill.
    /// </summary>
    public static class HatchRenderer
    {
        private const float Step = 8f;

        /// <summary>
        /// Draws <paramref name="material"/>'s <see cref="HatchStyle"/> inside
        /// <paramref name="path"/> (nothing for Solid). The pattern is anchored to the canvas
        /// origin, so neighbouring paths of one material join up; its lines are dark on light
        /// materials and light on dark ones.
        /// </summary>
        public static void DrawPattern(SKCanvas canvas, SKPath path, Material material)
        {
            if (material.HatchStyle == HatchStyle.Solid || path == null || path.IsEmpty) return;
            SKColor.TryParse(material.Color ?? "", out var fill);
            bool dark = 0.299 * fill.Red + 0.587 * fill.Green + 0.114 * fill.Blue < 90;
            using var paint = new SKPaint
            {
                Color = dark ? new SKColor(255, 255, 255, 120) : new SKColor(0, 0, 0, 110),
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1,
                IsAntialias = true
            };
            var b = path.Bounds;
            float l = Floor(b.Left), t = Floor(b.Top), r = Floor(b.Right) + Step, btm = Floor(b.Bottom) + Step;
            canvas.Save();
            canvas.ClipPath(path, SKClipOperation.Intersect, true);
            using var p = new SKPath();
            switch (material.HatchStyle)
            {
                case HatchStyle.Diagonal:
                case HatchStyle.CrossHatch:
                    float h = btm - t;
                    for (float x = Floor(l - h); x < r; x += Step)
                    {
                        p.MoveTo(x, btm); p.LineTo(x + h, t);
                        if (material.HatchStyle == HatchStyle.CrossHatch) { p.MoveTo(x, t); p.LineTo(x + h, btm); }
                    }
                    break;
                case HatchStyle.Horizontal:
                    for (float y = t; y < btm; y += Step * 0.75f) { p.MoveTo(l, y); p.LineTo(r, y); }
                    break;
                case HatchStyle.Vertical:
                    for (float x = l; x < r; x += Step * 0.75f) { p.MoveTo(x, t); p.LineTo(x, btm); }
                    break;
                case HatchStyle.Brick:
                    // Running bond: courses one step high, joints every two steps, offset each course.
                    for (float y = t, row = Floor(b.Top) / Step; y < btm; y += Step, row++)
                    {
                        p.MoveTo(l, y); p.LineTo(r, y);
                        for (float x = l - 2 * Step + (row % 2 == 0 ? 0 : Step); x < r; x += 2 * Step) { p.MoveTo(x, y); p.LineTo(x, y + Step); }
                    }
                    break;
                case HatchStyle.Insulation:
                    // A zig-zag across the whole height of a thin region, rows of them in a tall one.
                    float zh = b.Height <= 6 * Step ? b.Height : 3 * Step;
                    for (float y = b.Top; y < b.Bottom - 0.5f; y += zh)
                    {
                        p.MoveTo(l - zh, y);
                        bool down = true;
                        for (float x = l - zh / 2; x < r + zh; x += zh / 2, down = !down) p.LineTo(x, down ? y + zh : y);
                    }
                    break;
                case HatchStyle.Wood:
                    // Grain: gently waving lines.
                    for (float y = t; y < btm; y += Step * 0.6f)
                    {
                        p.MoveTo(l - 40, y);
                        for (float x = l - 40, k = 0; x < r; x += 20, k++) p.QuadTo(x + 10, y + (k % 2 == 0 ? 2.5f : -2.5f), x + 20, y);
                    }
                    break;
                case HatchStyle.Concrete:
                case HatchStyle.Dots:
                    paint.Style = SKPaintStyle.Fill;
                    bool concrete = material.HatchStyle == HatchStyle.Concrete;
                    float s = concrete ? 2 * Step : Step;
                    for (float y = t; y < btm; y += s)
                        for (float x = l; x < r; x += s)
                        {
                            if (!concrete) { p.AddCircle(x + ((int)(y / s) % 2 == 0 ? 0 : s / 2), y, 0.9f); continue; }
                            // Aggregate: a pebble and a grain at pseudo-random places in each cell.
                            uint n = Hash((int)(x / s), (int)(y / s));
                            float px = x + (n & 15) / 16f * s, py = y + ((n >> 4) & 15) / 16f * s;
                            p.AddCircle(px, py, 1.2f);
                            float qx = x + ((n >> 8) & 15) / 16f * s, qy = y + ((n >> 12) & 15) / 16f * s, a = 2.5f;
                            p.MoveTo(qx, qy - a); p.LineTo(qx + a, qy + a); p.LineTo(qx - a, qy + a); p.Close();
                        }
                    if (concrete) { paint.Style = SKPaintStyle.Stroke; canvas.DrawPath(p, paint); p.Reset(); }
                    break;
            }
            canvas.DrawPath(p, paint);
            canvas.Restore();
        }

        private static float Floor(float v) => MathF.Floor(v / Step) * Step;

        private static uint Hash(int x, int y)
        {
            uint h = (uint)(x * 73856093) ^ (uint)(y * 19349663);
            h ^= h >> 13; h *= 0x5bd1e995; return h ^ (h >> 15);
        }
    }
}
