/*
 * Turns a two-dimensional voxel slice into a picture by building a Picture object and passing its
 * size and Draw method to SkiaExporter.WriteToStream. The Picture constructor does all the
 * up-front work: it fixes the colour ramp, the pixel scale, the value range, the legend entries
 * and every layout coordinate. Draw then paints the cells, the optional isolines, a frame, the
 * rulers and the legend, all from those precomputed fields. Every size in the layout is a fraction
 * of one reference length. This keeps text, bars and margins in proportion however large the slice
 * is drawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SkiaSharp;

namespace KoalaSolver
{
    /// <summary>
    /// Pictures of one voxel slice: the cells in false colour (i to the right, j upward), the
    /// legend to the right and rulers along the left and bottom edges, laid out by a
    /// LegendConfiguration whose sizes are fractions of the slice's height in pixels (at least
    /// 400 px). PNG, PDF and SVG are drawn by the same code.
    /// </summary>
    public static class SkiaExporter3D
    {
        /// <summary>
        /// Writes <paramref name="baseFileName"/> plus ".png", ".pdf" or ".svg" and returns that path;
        /// the other parameters are those of <see cref="ExportSliceToStream"/>.
        /// </summary>
        public static string ExportSlice(SliceData slice, string baseFileName, ExportFormat format, VisualizationType mode,
            Colormap? colormap, double? glazingU, double? diff, bool imperial, double? minVal, double? maxVal, double? sigma,
            bool enhanced, LegendConfiguration legend, float? viewScale)
        {
            // Every format other than Pdf or Svg gets ".png", so the returned path always matches
            // the bytes written.
            string path = baseFileName + (format == ExportFormat.Pdf ? ".pdf" : format == ExportFormat.Svg ? ".svg" : ".png");
            // The file is closed when the method returns, after the picture has been fully
            // written.
            using var stream = File.Create(path);
            ExportSliceToStream(slice, stream, format, mode, colormap, glazingU, diff, imperial, minVal, maxVal, sigma, enhanced, legend, viewScale);
            return path;
        }

        /// <summary>
        /// Draws the slice to <paramref name="stream"/>. Geometry/Density: content colours with a
        /// key of the contents present; Temperature/Thermal: cell means of the node temperatures
        /// (boundary cells at their air temperature); HeatFlux: flux magnitude; RH: cell means of
        /// the node RH, magenta from 99.9 % when the legend shows condensation risk.
        /// </summary>
        /// <param name="colormap">The colour ramp; null takes the legend's, else the mode's own
        /// (Rainbow for temperature, Bones for flux, Bluescale for RH).</param>
        /// <param name="glazingU">Reserved; not used.</param>
        /// <param name="diff">Reserved; not used.</param>
        /// <param name="imperial">Labels in °F and Btu/(h·ft²), rulers in inches.</param>
        /// <param name="minVal">Temperature range (°C) for Temperature mode, e.g. the whole grid's so that
        /// slices compare; the legend's own overrides take precedence. Null: the range of the
        /// slice's boundary temperatures. Other modes ignore it.</param>
        /// <param name="maxVal">Upper end, likewise.</param>
        /// <param name="sigma">Reserved; not used.</param>
        /// <param name="enhanced">Anti-aliased text, lines and contours.</param>
        /// <param name="legend">Layout, colour ramp, overrides, isocontours, rulers; null: defaults.</param>
        /// <param name="viewScale">Pixels per metre; null: 800, adjusted so that the slice's longer side
        /// is 600–2400 px.</param>
        public static void ExportSliceToStream(SliceData slice, Stream stream, ExportFormat format, VisualizationType mode,
            Colormap? colormap, double? glazingU, double? diff, bool imperial, double? minVal, double? maxVal, double? sigma,
            bool enhanced, LegendConfiguration legend, float? viewScale)
        {
            if (slice == null) throw new ArgumentNullException(nameof(slice));
            // A null legend falls back to a default LegendConfiguration, so Picture never has to
            // check _cfg for null.
            var pic = new Picture(slice, mode, colormap, imperial, minVal, maxVal, enhanced, legend ?? new LegendConfiguration(), viewScale);
            // pic.Draw is handed over as a callback; the canvas it receives must cover pic.Width
            // by pic.Height pixels, because every coordinate was laid out for that size.
            SkiaExporter.WriteToStream(pic.Width, pic.Height, pic.Draw, stream, format);
        }

        /// <summary>
        /// Holds the layout and value range of one picture; all fields are fixed in the constructor
        /// and Draw only reads them.
        /// </summary>
        private class Picture
        {
            private readonly SliceData _s;
            private readonly VisualizationType _mode;
            private readonly LegendConfiguration _cfg;
            private readonly Colormap _map;
            private readonly bool _imperial, _aa;
            private readonly double _min, _max;
            /// <summary>
            /// _cell is the pixel size of one square cell and _ref is the length that every
            /// LegendConfiguration fraction multiplies. _left, _sliceTop, _legendX and _legendTop
            /// are the top-left corners of the slice and of the legend.
            /// </summary>
            private readonly float _cell, _ref, _text, _left, _top, _legendX, _legendTop, _sliceTop;
            /// <summary>
            /// Geometry-mode legend rows: the name and colour of each palette entry used in the
            /// slice.
            /// </summary>
            private readonly List<(string Text, SKColor Color)> _keys = new List<(string, SKColor)>();
            /// <summary>
            /// Lines printed above the colour bar in the value modes; there is always at least one,
            /// the quantity and its unit.
            /// </summary>
            private readonly List<string> _headLines = new List<string>();
            public readonly int Width, Height;

            public Picture(SliceData s, VisualizationType mode, Colormap? colormap, bool imperial, double? minVal, double? maxVal,
                bool enhanced, LegendConfiguration cfg, float? viewScale)
            {
                _s = s; _mode = mode; _cfg = cfg; _imperial = imperial; _aa = enhanced;
                // An explicit colormap wins over the legend's, and the legend's wins over the
                // per-mode default.
                _map = colormap ?? cfg.ColorMap ?? (mode == VisualizationType.Humidity ? Colormap.Bluescale
                    : mode == VisualizationType.HeatFlux ? Colormap.Bones : Colormap.Rainbow);

                // The 1e-6 floor keeps the divisions below finite for an empty or zero-size slice.
                double longest = Math.Max(Math.Max(s.Width, s.Height), 1e-6);
                // Clamp(value, min, max): for a 1 m long side this gives 800 px/m, for 0.1 m it
                // gives 6000, because 600/0.1 is above 800. A null or non-positive viewScale takes
                // this path.
                double scale = viewScale > 0 ? viewScale.Value : Math.Clamp(800, 600 / longest, 2400 / longest);
                // Even a caller-given scale is capped so the longer side is at most 8000 px.
                scale = Math.Min(scale, 8000 / longest);
                // Cell size comes from the width alone, and the height uses the same size, so
                // cells are drawn square.
                _cell = (float)(scale * s.Width / Math.Max(s.Nx, 1));
                float wPx = _cell * s.Nx, hPx = _cell * s.Ny;
                // Short slices still get text and bars sized as for a 400 px tall picture.
                _ref = Math.Max(hPx, 400f);
                // Text is never smaller than 6 px.
                _text = Math.Max(6f, (float)cfg.TextSize * _ref);
                float pad = 0.03f * _ref + 4;

                (_min, _max) = Range(minVal, maxVal);
                if (mode == VisualizationType.Geometry)
                {
                    var used = new HashSet<int>();
                    // Collects the content ids that occur. They are 1-based, so palette entry m is
                    // listed when id m+1 is present, in palette order.
                    foreach (ushort id in s.ContentIndices) used.Add(id);
                    for (int m = 0; m < s.Palette.Count; m++)
                        if (used.Contains(m + 1)) _keys.Add((s.Palette[m].Name ?? "", VoxelDataExtractor.ParseColor(s.Palette[m].Color)));
                }
                else
                {
                    // The area and U-value lines appear only when a contact area was computed.
                    if (s.ContactArea > 0)
                    {
                        // 10.7639 converts m² to ft², and 0.17611 converts W/m²K to Btu/h·ft²·°F.
                        double area = imperial ? s.ContactArea * 10.76391041670972 : s.ContactArea;
                        double u = imperial ? s.UValue * 0.17611 : s.UValue;
                        _headLines.Add(string.Format(CultureInfo.InvariantCulture, "Int. Surf. Area: {0:F4} {1}", area, imperial ? "ft²" : "m²"));
                        _headLines.Add(string.Format(CultureInfo.InvariantCulture, "U-Value: {0:F3} {1}", u, imperial ? "Btu/h·ft²·°F" : "W/m²K"));
                    }
                    // Flux is the fallback label, so any mode other than Temperature, Humidity or
                    // Geometry is labelled as heat flux.
                    _headLines.Add(mode == VisualizationType.Temperature ? (imperial ? "Temp. [°F]" : "Temp. [°C]")
                        : mode == VisualizationType.Humidity ? "RH [%]" : imperial ? "Heat Flux [Btu/h·ft²]" : "Heat Flux [W/m²]");
                }

                // Rulers take room on the left and at the bottom.
                float rulerText = (float)cfg.RulerTextSize * _ref, rulerRoom = 0;
                // The room holds the ruler offset, the tick length and four text heights for the
                // labels and the axis title.
                if (cfg.ShowRulers) rulerRoom = (float)(cfg.RulerOffset + cfg.RulerTickSize) * _ref + rulerText * 4;
                _left = pad + rulerRoom;
                float legendH = LegendHeight(), legendW = LegendWidth();
                // The slice and the legend share one band as tall as the taller of the two; each
                // is centred vertically inside it.
                float content = Math.Max(hPx, legendH);
                _top = pad;
                _sliceTop = _top + (content - hPx) / 2;
                _legendTop = _top + (content - legendH) / 2;
                // The legend starts one margin to the right of the slice's right edge.
                _legendX = _left + wPx + (float)cfg.Margin * _ref;
                Width = (int)Math.Ceiling(_legendX + legendW + pad);
                // Ruler room is added again at the bottom, below the band, for the horizontal
                // ruler.
                Height = (int)Math.Ceiling(_top + content + (cfg.ShowRulers ? rulerRoom : 0) + pad);
            }

            /// <summary>The colour range in SI units: overrides, else the given temperature range, else the data's.</summary>
            private (double, double) Range(double? minVal, double? maxVal)
            {
                // Humidity and Geometry keep 0–100 unless the legend overrides it.
                double min = 0, max = 100;
                var pal = _s.Palette;
                if (_mode == VisualizationType.Temperature)
                {
                    // Only boundary entries of the palette count, whether or not they occur in
                    // this slice.
                    var bcs = pal.Where(c => c.IsBoundaryCondition).Select(c => c.BoundaryCondition.Temperature).ToList();
                    // A spread under one degree is widened: boundary temperatures of 20 and 20.4
                    // give 19.5 to 20.9.
                    if (bcs.Count > 0) { min = bcs.Min(); max = bcs.Max(); if (max - min < 1) { min -= 0.5; max += 0.5; } }
                    else (min, max) = DataRange((i, j) => CellMean(_s.NodeTemperatures, i, j), false, 0, 30);
                    if (minVal.HasValue) min = minVal.Value;
                    if (maxVal.HasValue) max = maxVal.Value;
                }
                else if (_mode == VisualizationType.HeatFlux)
                    (min, max) = DataRange((i, j) => _s.FluxMagnitudes[i, j], true, 0, 10);
                // Legend overrides are applied last and beat both the data and the caller's minVal
                // and maxVal.
                _cfg.GetOverrides(_mode, out double? oMin, out double? oMax);
                if (oMin.HasValue) min = oMin.Value;
                if (oMax.HasValue) max = oMax.Value;
                // A near-zero span is opened to ±0.1, so colour mapping and tick spacing never
                // divide by zero.
                if (Math.Abs(max - min) < 0.001) { min -= 0.1; max += 0.1; }
                return (min, max);
            }

            /// <summary>
            /// Returns the smallest and largest valid value over the occupied cells. Empty cells,
            /// non-material cells when materialOnly is set, NaN values and values at or below -200
            /// are skipped.
            /// </summary>
            private (double, double) DataRange(Func<int, int, double> value, bool materialOnly, double min0, double max0)
            {
                double min = double.MaxValue, max = double.MinValue;
                for (int j = 0; j < _s.Ny; j++)
                    for (int i = 0; i < _s.Nx; i++)
                    {
                        var c = Content(i, j);
                        if (c == null || (materialOnly && !c.IsMaterial)) continue;
                        double v = value(i, j);
                        if (v <= -200 || double.IsNaN(v)) continue;
                        min = Math.Min(min, v); max = Math.Max(max, v);
                    }
                // If nothing was valid, min is still above max, and the fallback pair is returned.
                return min <= max ? (min, max) : (min0, max0);
            }

            /// <summary>
            /// Palette ids are 1-based; 0 and ids past the palette's end mean an empty cell, so
            /// null is returned.
            /// </summary>
            private VoxelContent Content(int i, int j)
            {
                int id = _s.ContentIndices[i, j];
                return id == 0 || id > _s.Palette.Count ? null : _s.Palette[id - 1];
            }

            /// <summary>
            /// Averages the four corner nodes of cell (i, j). The node array must therefore be one
            /// larger than the cell grid in each direction.
            /// </summary>
            private static double CellMean(double[,] n, int i, int j)
            {
                double a = n[i, j], b = n[i + 1, j], c = n[i, j + 1], d = n[i + 1, j + 1];
                // If any corner is at or below -200, VoxelGrid.NoValue is returned instead of a
                // mean.
                return a <= -200 || b <= -200 || c <= -200 || d <= -200 ? VoxelGrid.NoValue : (a + b + c + d) / 4;
            }

            /// <summary>
            /// Only called for occupied cells, so c is never null here.
            /// </summary>
            private SKColor CellColor(int i, int j)
            {
                var c = Content(i, j);
                var grey = new SKColor(160, 160, 160);
                switch (_mode)
                {
                    case VisualizationType.Geometry:
                        return VoxelDataExtractor.ParseColor(c.Color);
                    case VisualizationType.Temperature:
                        // Boundary cells show their air temperature rather than node values.
                        double t = c.IsBoundaryCondition ? c.BoundaryCondition.Temperature : CellMean(_s.NodeTemperatures, i, j);
                        return t <= -200 ? grey : ColorMapper.GetColor(t, _min, _max, _map);
                    case VisualizationType.Humidity:
                        double rh = c.IsBoundaryCondition ? c.BoundaryCondition.RelativeHumidity : CellMean(_s.NodeRh, i, j);
                        if (rh <= -200) return grey;
                        return _cfg.ShowCondensationRisk && rh >= 99.9 ? SKColors.Magenta : ColorMapper.GetColor(rh, _min, _max, _map);
                    default:
                        // Heat-flux colouring: boundary cells are coloured as zero flux.
                        return ColorMapper.GetColor(c.IsBoundaryCondition ? 0 : _s.FluxMagnitudes[i, j], _min, _max, _map);
                }
            }

            /// <summary>SI value to the unit the labels show.</summary>
            private double Shown(double v) => !_imperial ? v
                : _mode == VisualizationType.Temperature ? UnitConversions.CToF(v)
                : _mode == VisualizationType.HeatFlux ? v * 0.316998 : v;

            /// <summary>
            /// Row is the height of a swatch row, and HeadStep the line height of the 1.2× heading
            /// font.
            /// </summary>
            private float Row => _text * 1.5f;
            private float HeadStep => _text * 1.2f * 1.5f;

            /// <summary>
            /// Must add up exactly as DrawLegend advances y, or the legend will not be centred.
            /// </summary>
            private float LegendHeight()
            {
                if (_mode == VisualizationType.Geometry) return Math.Max(1, _keys.Count) * (Row + _text * 0.5f);
                // Heading lines, a text gap, the bar and a second text gap.
                float h = _headLines.Count * HeadStep + _text + (float)_cfg.BarHeight * _ref + _text;
                // The condensation swatch adds one more text gap and a row.
                if (_mode == VisualizationType.Humidity && _cfg.ShowCondensationRisk) h += _text + Row;
                return h;
            }

            private float LegendWidth()
            {
                using var font = Font(_text);
                using var head = Font(_text * 1.2f);
                float bar = (float)_cfg.BarWidth * _ref, gap = (float)_cfg.LabelSpacing * _ref;
                if (_mode == VisualizationType.Geometry)
                    return bar + gap + _keys.Select(k => font.MeasureText(k.Text)).DefaultIfEmpty(0).Max();
                // Ticks always yields at least three labels and _headLines is never empty, so
                // these Max calls have input.
                float labels = Ticks().Select(t => font.MeasureText(t.Label)).Max();
                float w = bar + (float)_cfg.TickSize * _ref + gap + labels;
                w = Math.Max(w, _headLines.Select(l => head.MeasureText(l)).Max());
                if (_mode == VisualizationType.Humidity && _cfg.ShowCondensationRisk) w = Math.Max(w, bar + gap + font.MeasureText("Condensation Risk"));
                return w;
            }

            /// <summary>
            /// Yields n+1 evenly spaced labels in shown units, with fraction 0 at the bar's bottom.
            /// For example, TickCount 4 over 0–20 gives 0.0, 5.0, 10.0, 15.0, 20.0.
            /// </summary>
            private IEnumerable<(double Fraction, string Label)> Ticks()
            {
                int n = Math.Max(2, _cfg.TickCount);
                double lo = Shown(_min), hi = Shown(_max);
                // Spans under one shown unit get two decimals so that neighbouring labels differ.
                string format = Math.Abs(hi - lo) < 1 ? "F2" : "F1";
                for (int k = 0; k <= n; k++)
                    yield return ((double)k / n, (lo + (hi - lo) * k / n).ToString(format, CultureInfo.InvariantCulture));
            }

            private SKFont Font(float size) => new SKFont(SKTypeface.Default, size) { Edging = _aa ? SKFontEdging.Antialias : SKFontEdging.Alias };

            private SKPaint Paint(SKColor color, bool stroke = false, float width = 1) =>
                new SKPaint { Color = color, IsAntialias = _aa, Style = stroke ? SKPaintStyle.Stroke : SKPaintStyle.Fill, StrokeWidth = width };

            /// <summary>
            /// The order matters: isolines are drawn over the cells, and the frame over both.
            /// </summary>
            public void Draw(SKCanvas canvas)
            {
                canvas.Clear(SKColors.White);
                DrawCells(canvas);
                if (_cfg.ShowIsocontours && _mode != VisualizationType.Geometry) DrawContours(canvas);
                using (var frame = Paint(SKColors.Black, true, 1))
                    canvas.DrawRect(_left, _sliceTop, _cell * _s.Nx, _cell * _s.Ny, frame);
                if (_cfg.ShowRulers) DrawRulers(canvas);
                DrawLegend(canvas);
            }

            private void DrawCells(SKCanvas canvas)
            {
                // Runs of equal colour along a row are one rectangle; no anti-aliasing, so no seams.
                using var paint = new SKPaint { IsAntialias = false, Style = SKPaintStyle.Fill };
                for (int j = 0; j < _s.Ny; j++)
                {
                    // Row j is flipped so that j = 0 ends up at the bottom of the picture.
                    float y = _sliceTop + (_s.Ny - 1 - j) * _cell;
                    int start = -1;
                    SKColor color = default;
                    // The extra step at i = Nx acts as an empty cell and flushes the last run.
                    // Colours A, A, B, empty give a two-cell rectangle at 0 and a one-cell
                    // rectangle at 2.
                    for (int i = 0; i <= _s.Nx; i++)
                    {
                        bool filled = i < _s.Nx && Content(i, j) != null;
                        SKColor c = filled ? CellColor(i, j) : default;
                        // A run ends when an empty cell or a different colour is reached.
                        if (start >= 0 && (!filled || c != color))
                        {
                            paint.Color = color;
                            canvas.DrawRect(_left + start * _cell, y, (i - start) * _cell, _cell, paint);
                            start = -1;
                        }
                        if (filled && start < 0) { start = i; color = c; }
                    }
                }
            }

            /// <summary>
            /// Maps node coordinates, fractional ones included, to pixels. j = 0 is the slice's
            /// bottom edge at _sliceTop + Ny·_cell.
            /// </summary>
            private SKPoint Node(double i, double j) => new SKPoint(_left + (float)(i * _cell), _sliceTop + (float)((_s.Ny - j) * _cell));

            /// <summary>Marching squares over the material cells, as the plug-in's display draws them.</summary>
            private void DrawContours(SKCanvas canvas)
            {
                // value gives the quantity at node (i, j), in the units the labels show.
                Func<int, int, double> value;
                double lo, hi, step;
                // Humidity isolines use the raw node RH at fixed 10 % steps, whatever the colour
                // range is.
                if (_mode == VisualizationType.Humidity) { value = (i, j) => _s.NodeRh[i, j]; lo = 0; hi = 100; step = 10; }
                else
                {
                    if (_mode == VisualizationType.Temperature) value = (i, j) => Shown(_s.NodeTemperatures[i, j]);
                    else value = (i, j) =>
                    {
                        // Flux is stored per cell, so a node takes the mean of its up to four
                        // neighbouring cells; nodes on the edge have fewer.
                        double sum = 0; int n = 0;
                        for (int b = j - 1; b <= j; b++)
                            for (int a = i - 1; a <= i; a++)
                                if (a >= 0 && b >= 0 && a < _s.Nx && b < _s.Ny) { sum += _s.FluxMagnitudes[a, b]; n++; }
                        return Shown(n > 0 ? sum / n : 0);
                    };
                    // Other levels split the shown range into TickCount parts, so the isolines
                    // line up with the legend ticks.
                    lo = Shown(_min); hi = Shown(_max);
                    step = (hi - lo) / Math.Max(2, _cfg.TickCount);
                    if (step <= 1e-6) step = 1;
                }
                // The first level is strictly above lo, and the loop below stops before hi. Over
                // 0–20 with step 5 the levels are 5, 10 and 15; for humidity they are 10 through
                // 90.
                double first = Math.Ceiling(lo / step) * step;
                if (first <= lo) first += step;
                using var pen = Paint(new SKColor(0, 0, 0, 100), true, 1);
                for (int j = 0; j < _s.Ny; j++)
                    for (int i = 0; i < _s.Nx; i++)
                    {
                        // Only material cells get isolines; empty and boundary cells are skipped.
                        if (Content(i, j)?.IsMaterial != true) continue;
                        double v00 = value(i, j), v10 = value(i + 1, j), v11 = value(i + 1, j + 1), v01 = value(i, j + 1);
                        if (v00 <= -200 || v10 <= -200 || v11 <= -200 || v01 <= -200) continue;
                        for (double level = first; level < hi; level += step)
                        {
                            // Bits mark the corners at or above the level: 1 bottom-left, 2
                            // bottom-right, 4 top-right, 8 top-left. 0 and 15 mean no crossing.
                            int config = (v00 >= level ? 1 : 0) | (v10 >= level ? 2 : 0) | (v11 >= level ? 4 : 0) | (v01 >= level ? 8 : 0);
                            if (config == 0 || config == 15) continue;
                            // Linear interpolation along an edge; equal ends place the crossing at
                            // the middle.
                            double T(double a, double b) => Math.Abs(b - a) > 1e-12 ? (level - a) / (b - a) : 0.5;
                            SKPoint pb = Node(i + T(v00, v10), j), pr = Node(i + 1, j + T(v10, v11));
                            SKPoint pt = Node(i + T(v01, v11), j + 1), pl = Node(i, j + T(v00, v01));
                            void Line(SKPoint a, SKPoint b) => canvas.DrawLine(a, b, pen);
                            // Each complementary pair, such as 1 and 14, crosses the same two
                            // edges, so both share one segment.
                            switch (config)
                            {
                                case 1: case 14: Line(pl, pb); break;
                                case 2: case 13: Line(pb, pr); break;
                                case 3: case 12: Line(pl, pr); break;
                                case 4: case 11: Line(pr, pt); break;
                                case 6: case 9: Line(pb, pt); break;
                                case 7: case 8: Line(pl, pt); break;
                                // The saddles 5 and 10 always get the same fixed pair of segments,
                                // without looking at the cell's centre value.
                                case 5: Line(pl, pt); Line(pb, pr); break;
                                case 10: Line(pl, pb); Line(pr, pt); break;
                            }
                        }
                    }
            }

            private void DrawRulers(SKCanvas canvas)
            {
                float offset = (float)_cfg.RulerOffset * _ref, tick = (float)_cfg.RulerTickSize * _ref;
                using var font = Font(Math.Max(6f, (float)_cfg.RulerTextSize * _ref));
                using var pen = Paint(SKColors.Black, true, 1);
                using var ink = Paint(SKColors.Black);
                // Labels count centimetres, or inches when imperial.
                double unit = _imperial ? 0.0254 : 0.01; // metres per shown unit
                // The horizontal and vertical axes are the two axes other than the slice's normal.
                string[] names = _s.Axis == Axis.X ? new[] { "Y", "Z" } : _s.Axis == Axis.Y ? new[] { "X", "Z" } : new[] { "X", "Y" };
                float w = _cell * _s.Nx, h = _cell * _s.Ny, bottom = _sliceTop + h;
                for (int axis = 0; axis < 2; axis++)
                {
                    double length = (axis == 0 ? _s.Width : _s.Height) / unit;
                    // About six intervals rounded to 1, 2 or 5 times a power of ten: 30 cm gives a
                    // raw step of 5, so ticks fall at 0, 5, …, 30.
                    double step = NiceStep(length / 6);
                    float px = (float)((axis == 0 ? w : h) / length);
                    if (axis == 0) canvas.DrawLine(_left, bottom + offset, _left + w, bottom + offset, pen);
                    else canvas.DrawLine(_left - offset, _sliceTop, _left - offset, bottom, pen);
                    // The small tolerance keeps the last tick when the length is a multiple of the
                    // step but floating-point error puts it slightly below.
                    for (int n = 0; n * step <= length + 1e-9; n++)
                    {
                        // Steps below one unit get one optional decimal.
                        string label = (n * step).ToString(step < 1 ? "0.#" : "0", CultureInfo.InvariantCulture);
                        float at = (float)(n * step * px);
                        if (axis == 0)
                        {
                            canvas.DrawLine(_left + at, bottom + offset, _left + at, bottom + offset + tick, pen);
                            canvas.DrawText(label, _left + at, bottom + offset + tick + font.Size, SKTextAlign.Center, font, ink);
                        }
                        else
                        {
                            canvas.DrawLine(_left - offset - tick, bottom - at, _left - offset, bottom - at, pen);
                            // Vertical ticks are measured upward from the bottom edge, and their
                            // labels are right-aligned against the tick.
                            canvas.DrawText(label, _left - offset - tick - 2, bottom - at + font.Size / 3, SKTextAlign.Right, font, ink);
                        }
                    }
                    string title = $"{names[axis]} [{(_imperial ? "in" : "cm")}]";
                    if (axis == 0) canvas.DrawText(title, _left + w, bottom + offset + tick + font.Size * 2.3f, SKTextAlign.Right, font, ink);
                    else canvas.DrawText(title, _left - offset - tick - 2, _sliceTop - font.Size * 0.6f, SKTextAlign.Right, font, ink);
                }
            }

            /// <summary>
            /// Rounds raw to 1, 2, 5 or 10 times its power of ten. 2.7 gives 2, and 0.8 gives 1,
            /// because f = 8 rounds up to 10 × 0.1. Zero, negative and NaN input give 1.
            /// </summary>
            private static double NiceStep(double raw)
            {
                if (!(raw > 0)) return 1;
                double p = Math.Pow(10, Math.Floor(Math.Log10(raw))), f = raw / p;
                return (f < 1.5 ? 1 : f < 3.5 ? 2 : f < 7.5 ? 5 : 10) * p;
            }

            private void DrawLegend(SKCanvas canvas)
            {
                using var font = Font(_text);
                using var ink = Paint(SKColors.Black);
                using var pen = Paint(SKColors.Black, true, 1);
                float bar = (float)_cfg.BarWidth * _ref, gap = (float)_cfg.LabelSpacing * _ref;
                float x = _legendX, y = _legendTop;
                // The Geometry legend is a swatch list with no heading or bar.
                if (_mode == VisualizationType.Geometry)
                {
                    foreach (var (text, color) in _keys)
                    {
                        using (var fill = Paint(color)) canvas.DrawRect(x, y, bar, Row, fill);
                        canvas.DrawRect(x, y, bar, Row, pen);
                        canvas.DrawText(text, x + bar + gap, y + Row * 0.75f, SKTextAlign.Left, font, ink);
                        y += Row + _text * 0.5f;
                    }
                    return;
                }

                // Each heading line first moves y down by one HeadStep and then sits 30 % of that
                // step above the new y.
                using (var head = Font(_text * 1.2f))
                    foreach (string line in _headLines)
                    {
                        y += HeadStep;
                        canvas.DrawText(line, x, y - HeadStep * 0.3f, SKTextAlign.Left, head, ink);
                    }
                y += _text;
                float barH = (float)_cfg.BarHeight * _ref;
                // The gradient runs from the bar's bottom to its top, so low values are at the
                // bottom, matching the tick fractions. It uses the ramp at 21 evenly spaced
                // points.
                using (var shader = SKShader.CreateLinearGradient(new SKPoint(0, y + barH), new SKPoint(0, y),
                           Enumerable.Range(0, 21).Select(k => ColorMapper.GetColor(k / 20.0, 0, 1, _map)).ToArray(),
                           Enumerable.Range(0, 21).Select(k => k / 20f).ToArray(), SKShaderTileMode.Clamp))
                using (var fill = new SKPaint { Shader = shader })
                    canvas.DrawRect(x, y, bar, barH, fill);
                canvas.DrawRect(x, y, bar, barH, pen);
                float tick = (float)_cfg.TickSize * _ref;
                foreach (var (fraction, label) in Ticks())
                {
                    // Fraction 0 sits at the bar's bottom and fraction 1 at its top.
                    float ty = y + barH - (float)fraction * barH;
                    canvas.DrawLine(x + bar, ty, x + bar + tick, ty, pen);
                    canvas.DrawText(label, x + bar + tick + gap, ty + _text / 3, SKTextAlign.Left, font, ink);
                }
                // This gap below the bar is the second text gap counted in LegendHeight.
                y += barH + _text;
                if (_mode == VisualizationType.Humidity && _cfg.ShowCondensationRisk)
                {
                    // The swatch for magenta cells is placed one more text gap below, as
                    // LegendHeight allows for.
                    y += _text;
                    using (var fill = Paint(SKColors.Magenta)) canvas.DrawRect(x, y, bar, Row, fill);
                    canvas.DrawText("Condensation Risk", x + bar + gap, y + Row * 0.75f, SKTextAlign.Left, font, ink);
                }
            }
        }
    }
}
