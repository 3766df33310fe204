/*
 * Draws a construction's cross-section with SkiaSharp, either as an image in memory or as a PNG,
 * PDF or SVG file. Each public entry point builds a Picture, whose constructor does all of the
 * layout: the scale, the coloured regions (from mesh elements, or by sampling each layer's SlotAt
 * when no mesh is given), the value range and the picture's size. Picture.Draw then paints in a
 * fixed order: background and title, fills or the false-colour field, mesh lines, outlines, layer
 * lines and frame, side labels, rulers and legend. Render draws onto a raster surface, while Write
 * passes the same Draw delegate to WriteToStream, which chooses the backend.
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
    /// Pictures of a construction's cross-section: the exterior face at the top, the interior face
    /// at the bottom, the width across; rulers along the left (depth) and bottom (width) edges.
    /// PNG, PDF and SVG are drawn by the same code.
    /// </summary>
    public static class SkiaExporter
    {
        /// <summary>
        /// Draws the meshed section: <see cref="VisualizationType.Geometry"/> shows the elements in
        /// their materials' colours and hatches (boundary-slot regions in the boundary's colour)
        /// with the mesh lines; Temperature, HeatFlux (magnitude per element, λ·|∇T|) and Humidity
        /// (node Rh) show the solved values in false colour over the material elements.
        /// </summary>
        /// <param name="minValue">Lower end of the colour range in SI units (°C, W/m², %); null takes the data's.</param>
        /// <param name="maxValue">Upper end, likewise.</param>
        /// <param name="showLegend">Draw the legend: the colour bar, or the materials for Geometry.</param>
        /// <param name="imperial">Rulers in inches, temperatures in °F, flux in Btu/(h·ft²).</param>
        public static SKImage ExportToImage(Construction construction, List<Node> nodes, List<Element> elements, VisualizationType mode,
            Colormap colormap, double? minValue, double? maxValue, bool showLegend, bool imperial)
            => Render(new Picture(construction, nodes, elements, mode, colormap, minValue, maxValue, showLegend, imperial));

        /// <summary>
        /// Writes the picture of <see cref="ExportToImage"/> to <paramref name="pathWithoutExtension"/>
        /// plus ".png", ".pdf" or ".svg".
        /// </summary>
        public static void Export(Construction construction, List<Node> nodes, List<Element> elements, string pathWithoutExtension, ExportFormat format,
            VisualizationType mode, Colormap colormap, double? minValue, double? maxValue, bool showLegend, bool imperial)
            => Write(new Picture(construction, nodes, elements, mode, colormap, minValue, maxValue, showLegend, imperial), pathWithoutExtension, format);

        /// <summary>
        /// Writes the construction as designed (layers, studs and profiles, no mesh) with its
        /// materials' key to <paramref name="pathWithoutExtension"/> plus the format's extension.
        /// </summary>
        public static void ExportGeometry(Construction construction, string pathWithoutExtension, ExportFormat format, bool imperial)
            => Write(new Picture(construction, null, null, VisualizationType.Geometry, Colormap.Viridis, null, null, true, imperial), pathWithoutExtension, format);

        /// <summary>
        /// The surface is disposed on return, but the snapshot taken from it is returned to the
        /// caller, who owns and disposes it.
        /// </summary>
        private static SKImage Render(Picture pic)
        {
            using var surface = SKSurface.Create(new SKImageInfo(pic.Width, pic.Height));
            pic.Draw(surface.Canvas);
            return surface.Snapshot();
        }

        private static void Write(Picture pic, string basePath, ExportFormat format)
        {
            // Any format other than Pdf or Svg is written as PNG, here and in WriteToStream alike.
            string ext = format == ExportFormat.Pdf ? ".pdf" : format == ExportFormat.Svg ? ".svg" : ".png";
            // File.Create replaces an existing file of that name.
            using var stream = File.Create(basePath + ext);
            WriteToStream(pic.Width, pic.Height, pic.Draw, stream, format);
        }

        /// <summary>
        /// Draws a picture of the given size into the stream as PNG, PDF or SVG.
        /// </summary>
        internal static void WriteToStream(int width, int height, Action<SKCanvas> draw, Stream stream, ExportFormat format)
        {
            // One page of the picture's size; EndPage and Close must follow the drawing, or the
            // PDF is left unfinished in the stream.
            if (format == ExportFormat.Pdf)
            {
                using var doc = SKDocument.CreatePdf(stream);
                draw(doc.BeginPage(width, height));
                doc.EndPage();
                doc.Close();
            }
            else if (format == ExportFormat.Svg)
            {
                // The SVG text is completed when the canvas is disposed, which the using does
                // before the caller closes the stream.
                using var canvas = SKSvgCanvas.Create(SKRect.Create(width, height), stream);
                draw(canvas);
            }
            else
            {
                using var surface = SKSurface.Create(new SKImageInfo(width, height));
                draw(surface.Canvas);
                using var image = surface.Snapshot();
                using var data = image.Encode(SKEncodedImageFormat.Png, 100);
                data.SaveTo(stream);
            }
        }

        /// <summary>A region of one slot within one layer.</summary>
        private class Region
        {
            /// <summary>
            /// Every quadrilateral or rectangle of the region is added as its own closed subpath,
            /// and the whole path is filled in one call.
            /// </summary>
            public SKPath Path = new SKPath();
            public SKColor Fill;
            /// <summary>
            /// Null for boundary slots; Draw uses this to tell material regions, which a value
            /// field covers, from boundary regions, which keep their flat colour.
            /// </summary>
            public Material? Hatch;
            public string Name;
        }

        /// <summary>The layout and the content of one picture.</summary>
        private class Picture
        {
            /// <summary>
            /// Pixel sizes: the outer padding, the title band, the space for the depth ruler at the
            /// left and for the width ruler below, and the gap before the side labels.
            /// </summary>
            private const float Pad = 20, TitleH = 34, RulerW = 62, RulerH = 36, Gap = 14;
            private readonly Construction _c;
            private readonly List<Node> _nodes;
            private readonly List<Element> _elements;
            private readonly VisualizationType _mode;
            private readonly Colormap _map;
            private readonly bool _legend, _imperial;
            /// <summary>
            /// _s is pixels per metre; _left and _top are the section's origin on the canvas; _secW
            /// and _secH are the section's size in pixels.
            /// </summary>
            private readonly float _s, _left, _top, _secW, _secH, _sideW, _legendW, _barH;
            private readonly List<Region> _regions = new List<Region>();
            private readonly SKPath _outlines = new SKPath();
            private readonly double[] _values; // per node (Temperature, Humidity) or per element (HeatFlux), display units
            private readonly double _min, _max;
            private readonly SKFont _font = new SKFont(SKTypeface.Default, 14), _small = new SKFont(SKTypeface.Default, 12);
            public readonly int Width, Height;

            public Picture(Construction c, List<Node> nodes, List<Element> elements, VisualizationType mode, Colormap map,
                double? min, double? max, bool legend, bool imperial)
            {
                (_c, _nodes, _elements, _mode, _map, _legend, _imperial) = (c, nodes, elements, mode, map, legend, imperial);
                // Width and total thickness are held to at least 1 mm so that the scale never
                // divides by zero. For w = 1.2 m and t = 0.3 m: min(833, 2000) = 833 and min(667,
                // 2500) = 667, so _s = 833 px/m and the section is 1000 × 250 px. For w = 1 m and
                // t = 0.05 m: min(1000, 12000) = 1000 and min(4000, 3000) = 3000, so _s = 3000 and
                // the section is 3000 × 150 px.
                double w = Math.Max(c.UnitLength, 1e-3), t = Math.Max(c.Layers.Sum(l => l.Thickness), 1e-3);
                // About 1000 px across, but the section at least 200 px deep where the width allows.
                _s = (float)Math.Max(Math.Min(1000 / w, 600 / t), Math.Min(200 / t, 3000 / w));
                (_secW, _secH) = ((float)(w * _s), (float)(t * _s));
                (_left, _top) = (Pad + RulerW, Pad + TitleH);
                // The regions must exist before the legend width is measured below, because
                // Entries reads them.
                if (elements != null) BuildMeshRegions(); else BuildLayerRegions();

                // Without a mesh, or in Geometry mode, _values stays null, and from then on that
                // null is what selects the material legend and skips the field.
                if (mode != VisualizationType.Geometry && elements != null)
                {
                    // Heat flux has one value per element, indexed like _elements; temperature and
                    // humidity have one per node, indexed like _nodes, which is what
                    // Element.NodeIds index into.
                    _values = mode == VisualizationType.HeatFlux
                        ? elements.Select(e => ToDisplay(Flux(e))).ToArray()
                        : nodes.Select(n => ToDisplay(mode == VisualizationType.Humidity ? n.Rh : n.Temperature)).ToArray();
                    // The range is gathered only from elements that are not boundaries, taking the
                    // four node values of each. A node shared by several elements counts more than
                    // once, which does not change a minimum or maximum.
                    var list = new List<double>();
                    for (int i = 0; i < elements.Count; i++)
                        if (!elements[i].IsBoundary)
                            list.AddRange(mode == VisualizationType.HeatFlux ? new[] { _values[i] } : elements[i].NodeIds.Select(n => _values[n]));
                    // The overrides arrive in SI units and are converted like the data. With no
                    // material elements at all, the range falls back to 0 … 1.
                    _min = min.HasValue ? ToDisplay(min.Value) : list.Count > 0 ? list.Min() : 0;
                    _max = max.HasValue ? ToDisplay(max.Value) : list.Count > 0 ? list.Max() : 1;
                    // A range that is too narrow is widened by 0.5 on each side; a uniform 20
                    // becomes 19.5 … 20.5. This keeps the divisions by _max − _min in DrawField
                    // and DrawLegend finite.
                    if (Math.Abs(_max - _min) < 1e-6 * Math.Max(1, Math.Abs(_min) + Math.Abs(_max))) { _min -= 0.5; _max += 0.5; }
                }

                // The side column is as wide as the wider of the two labels, plus three gaps.
                _sideW = Math.Max(_font.MeasureText("Exterior"), _font.MeasureText("Interior")) + 3 * Gap;
                // The material legend needs a 22 px swatch, a gap and the longest name. The value
                // legend needs the wider of the title, the units and the bar (22 px) plus 10 px
                // plus the widest tick label.
                if (!legend) _legendW = 0;
                else if (_values == null)
                    _legendW = 32 + Entries().Select(e => _font.MeasureText(e.Name ?? "")).DefaultIfEmpty(0).Max();
                else
                {
                    // Ticks and Format read _min and _max, so they must already be set above.
                    float labels = Ticks().Max(v => _small.MeasureText(Format(v)));
                    _legendW = Math.Max(Math.Max(_font.MeasureText(Title), _font.MeasureText(Units)), 22 + 10 + labels);
                }
                // For example, a 250 px deep section gives 250 − 48 = 202 px; very shallow or very
                // deep sections are held to 160 … 400 px.
                _barH = Math.Clamp(_secH - 48, 160, 400);
                // The content is as tall as the section plus the width ruler, or as the legend if
                // that is taller. The bar legend needs 48 + bar + 10 px; the material legend needs
                // 22 px per entry.
                float contentH = Math.Max(_secH + RulerH, _legend && _values != null ? 48 + _barH + 10 : _legend ? Entries().Count() * 22 : 0);
                // The picture is widened if needed so that the title, measured at 1.2 times its
                // width, fits.
                Width = (int)Math.Ceiling(Math.Max(_left + _secW + _sideW + _legendW + Pad, _font.MeasureText(c.Name ?? "") * 1.2f + 2 * Pad));
                Height = (int)Math.Ceiling(_top + contentH + Pad);
            }

            /// <summary>
            /// In imperial units, °C become °F and W/m² are multiplied by 0.316998 to give
            /// Btu/(h·ft²); relative humidity stays in %. The range overrides pass through here as
            /// well.
            /// </summary>
            private double ToDisplay(double si) => !_imperial ? si
                : _mode == VisualizationType.Temperature ? UnitConversions.CToF(si)
                : _mode == VisualizationType.HeatFlux ? si * 0.316998 : si;

            private string Title => _mode switch
            {
                VisualizationType.Temperature => "Temperature",
                VisualizationType.HeatFlux => "Heat flux",
                _ => "Relative humidity"
            };

            private string Units => _mode switch
            {
                VisualizationType.Temperature => _imperial ? "[°F]" : "[°C]",
                VisualizationType.HeatFlux => _imperial ? "[Btu/(h·ft²)]" : "[W/m²]",
                _ => "[%]"
            };

            /// <summary>
            /// Metres to canvas points: x across the width, and y down from the exterior face,
            /// which lies at the section's top edge.
            /// </summary>
            private SKPoint P(double x, double y) => new SKPoint(_left + (float)(x * _s), _top + (float)(y * _s));

            /// <summary>Heat-flux magnitude at the element's centre: λ·|∇T| of the bilinear temperature field.</summary>
            private double Flux(Element e)
            {
                // Boundary elements carry no flux, so the field does not colour them.
                if (e.IsBoundary) return 0;
                // Derivatives of the bilinear shape functions at the centre (ξ = η = 0) for
                // counter-clockwise nodes, with the common factor 1/4 left out. It cancels,
                // because it appears both in the Jacobian and in the gradient in ξ and η.
                double[] dXi = { -1, 1, 1, -1 }, dEta = { -1, -1, 1, 1 };
                double jxx = 0, jxy = 0, jyx = 0, jyy = 0, gXi = 0, gEta = 0;
                for (int k = 0; k < 4; k++)
                {
                    var n = _nodes[e.NodeIds[k]];
                    jxx += dXi[k] * n.X; jxy += dXi[k] * n.Y; gXi += dXi[k] * n.Temperature;
                    jyx += dEta[k] * n.X; jyy += dEta[k] * n.Y; gEta += dEta[k] * n.Temperature;
                }
                // Solves J · (∂T/∂x, ∂T/∂y) = (gXi, gEta) by Cramer's rule. Take a 0.01 × 0.02 m
                // rectangle at 10 °C on its left side and 12 °C on its right: jxx = 0.02, jyy =
                // 0.04, jxy = jyx = 0, gXi = 4 and gEta = 0. Then dx = 0.16 / 0.0008 = 200 K/m,
                // and with λ = 0.04 the flux is 8 W/m².
                double det = jxx * jyy - jxy * jyx;
                // A collapsed element has no usable Jacobian and is given zero flux.
                if (Math.Abs(det) < 1e-30) return 0;
                double dx = (jyy * gXi - jxy * gEta) / det, dy = (jxx * gEta - jyx * gXi) / det;
                return e.Material.Conductivity * Math.Sqrt(dx * dx + dy * dy);
            }

            /// <summary>
            /// The key decides which slots share a region. Boundaries match on name and colour,
            /// materials on name, colour and hatch; the B or M prefix keeps the two kinds apart.
            /// </summary>
            private static (string Key, SKColor Fill, Material? Hatch, string Name) Describe(MaterialSlot slot)
            {
                if (slot.IsBoundary)
                    return ("B" + slot.Boundary.Name + slot.Boundary.Color, Parse(slot.Boundary.Color), null, slot.Boundary.Name);
                var m = slot.MaterialOrAir;
                return ("M" + m.Name + m.Color + m.HatchStyle, Parse(m.Color), m, m.Name);
            }

            /// <summary>
            /// A null or unreadable colour is drawn gray rather than failing.
            /// </summary>
            private static SKColor Parse(string hex) => SKColor.TryParse(hex ?? "", out var c) ? c : SKColors.Gray;

            /// <summary>
            /// The layer index comes before the key, so one material in two layers forms two
            /// regions, outlined separately. Because every key starts with a letter, the layer
            /// digits cannot run into it.
            /// </summary>
            private Region RegionFor(Dictionary<string, Region> byKey, int layer, MaterialSlot slot)
            {
                var d = Describe(slot);
                if (!byKey.TryGetValue(layer + d.Key, out var r))
                {
                    byKey[layer + d.Key] = r = new Region { Fill = d.Fill, Hatch = d.Hatch, Name = d.Name };
                    _regions.Add(r);
                }
                return r;
            }

            private void BuildMeshRegions()
            {
                var byKey = new Dictionary<string, Region>();
                // An edge is an outline unless the two elements that share it lie in one region.
                var edges = new Dictionary<(int, int), Region>();
                // Each element's quadrilateral joins its region's path. Each of its edges is then
                // counted: an edge first met is stored with its region, a second meeting from the
                // same region removes it, and an edge between two regions or on the section's
                // border stays and becomes an outline.
                foreach (var e in _elements)
                {
                    var r = RegionFor(byKey, e.LayerIndex, e.Slot);
                    r.Path.AddPoly(e.NodeIds.Select(i => P(_nodes[i].X, _nodes[i].Y)).ToArray(), true);
                    for (int k = 0; k < 4; k++)
                    {
                        int a = e.NodeIds[k], b = e.NodeIds[(k + 1) % 4];
                        // The node pair is ordered so that the two elements sharing an edge, which
                        // run along it in opposite directions, produce the same key.
                        var key = (Math.Min(a, b), Math.Max(a, b));
                        if (!edges.TryGetValue(key, out var other)) edges[key] = r;
                        else if (other == r) edges.Remove(key);
                    }
                }
                // Each remaining edge is drawn as its own segment.
                foreach (var (a, b) in edges.Keys)
                {
                    _outlines.MoveTo(P(_nodes[a].X, _nodes[a].Y));
                    _outlines.LineTo(P(_nodes[b].X, _nodes[b].Y));
                }
            }

            /// <summary>
            /// Samples each layer's slots on the picture's pixel grid: a row becomes runs of equal
            /// slots, and rows with equal runs make one band of rectangles.
            /// </summary>
            private void BuildLayerRegions()
            {
                var byKey = new Dictionary<string, Region>();
                // One sample column per pixel of the section's width, and (below) one sample row
                // per pixel of each layer's depth.
                int cols = Math.Max(1, (int)Math.Round(_secW));
                // y0 is the depth of the current layer's exterior face; the loop's increment
                // advances it after each layer.
                double y0 = 0, dx = _c.UnitLength / cols;
                for (int li = 0; li < _c.Layers.Count; y0 += _c.Layers[li].Thickness, li++)
                {
                    var layer = _c.Layers[li];
                    int rows = Math.Max(1, (int)Math.Round(layer.Thickness * _s));
                    double dy = layer.Thickness / rows;
                    // Samples the centre of each cell in row j and merges neighbouring cells that
                    // return the same slot object. Slots are compared by reference, so two
                    // separate slots with the same material start separate runs, though RegionFor
                    // still puts them in one region.
                    List<(int From, int To, MaterialSlot Slot)> Runs(int j)
                    {
                        var runs = new List<(int From, int To, MaterialSlot Slot)>();
                        for (int i = 0; i < cols; i++)
                        {
                            var slot = layer.SlotAt((i + 0.5) * dx, (j + 0.5) * dy);
                            if (runs.Count > 0 && ReferenceEquals(runs[^1].Slot, slot)) runs[^1] = (runs[^1].From, i + 1, slot);
                            else runs.Add((i, i + 1, slot));
                        }
                        return runs;
                    }
                    // band holds the runs of the first row of the current band, and start is that
                    // row's index. Rows whose runs are equal to them extend the band. A row that
                    // differs, or the null sentinel at j == rows, emits the band as rectangles
                    // covering rows start … j. A profile layer 30 px deep with 3-row flanges thus
                    // gives three bands: rows 0–2, 3–26 and 27–29.
                    var band = Runs(0);
                    for (int start = 0, j = 1; j <= rows; j++)
                    {
                        var runs = j < rows ? Runs(j) : null;
                        if (runs != null && runs.SequenceEqual(band)) continue;
                        foreach (var (from, to, slot) in band)
                            RegionFor(byKey, li, slot).Path.AddRect(new SKRect(P(from * dx, 0).X, P(0, y0 + start * dy).Y, P(to * dx, 0).X, P(0, y0 + j * dy).Y));
                        (band, start) = (runs, j);
                    }
                }
                // Simplify merges each region's touching rectangles into one outline, so the seams
                // between bands are not stroked. When Simplify fails and returns null, the raw
                // path is used instead.
                foreach (var r in _regions)
                    using (var outline = r.Path.Simplify()) _outlines.AddPath(outline ?? r.Path);
            }

            /// <summary>
            /// Regions are kept per layer, so the legend lists each name and colour once.
            /// </summary>
            private IEnumerable<Region> Entries() => _regions.GroupBy(r => (r.Name, r.Fill)).Select(g => g.First());

            /// <summary>
            /// Six evenly spaced values from _min to _max, giving five intervals.
            /// </summary>
            private IEnumerable<double> Ticks() => Enumerable.Range(0, 6).Select(i => _min + i * (_max - _min) / 5);

            /// <summary>
            /// The decimals follow the span: a span of 0.6 prints 20.35, a span of 30 prints 12.5,
            /// and a span of 80 prints 13.
            /// </summary>
            private string Format(double v)
            {
                double span = Math.Abs(_max - _min);
                return v.ToString(span < 1 ? "F2" : span < 50 ? "F1" : "F0", CultureInfo.InvariantCulture);
            }

            public void Draw(SKCanvas canvas)
            {
                using var text = new SKPaint { Color = SKColors.Black, IsAntialias = true };
                using var fill = new SKPaint { IsAntialias = true };
                using var line = new SKPaint { Style = SKPaintStyle.Stroke, IsAntialias = true, Color = SKColors.Black };
                using var titleFont = new SKFont(SKTypeface.Default, 18);
                // The white background is needed for PNG, whose surface otherwise starts
                // transparent.
                fill.Color = SKColors.White;
                canvas.DrawRect(0, 0, Width, Height, fill);
                canvas.DrawText(_c.Name ?? "", Pad, Pad + 18, SKTextAlign.Left, titleFont, text);

                // Section: material fills and hatches, or the false-colour field.
                foreach (var r in _regions)
                {
                    // In value modes, material regions are left for DrawField to cover, and only
                    // boundary regions keep their flat fill.
                    if (_values != null && r.Hatch != null) continue;
                    fill.Color = r.Fill;
                    canvas.DrawPath(r.Path, fill);
                    if (r.Hatch.HasValue) HatchRenderer.DrawPattern(canvas, r.Path, r.Hatch.Value);
                }
                // Only a meshed Geometry picture gets mesh lines. Every element was added to its
                // region's path, so stroking all the paths faintly shows every element edge.
                if (_values != null) DrawField(canvas);
                else if (_elements != null)
                {
                    using var mesh = new SKPath();
                    foreach (var r in _regions) mesh.AddPath(r.Path);
                    line.StrokeWidth = 0.5f; line.Color = new SKColor(0, 0, 0, 45);
                    canvas.DrawPath(mesh, line);
                }

                // Outlines of the studs, profiles and other regions, then of the layers.
                line.StrokeWidth = 1; line.Color = new SKColor(0, 0, 0, _values != null ? (byte)110 : (byte)200);
                canvas.DrawPath(_outlines, line);
                line.Color = SKColors.Black; line.StrokeWidth = 1.5f;
                // One line at each layer's interior face, found from the running thickness; the
                // last one lies on the frame's bottom edge.
                double y = 0;
                foreach (var layer in _c.Layers)
                {
                    y += layer.Thickness;
                    canvas.DrawLine(P(0, y), P(_c.UnitLength, y), line);
                }
                canvas.DrawRect(_left, _top, _secW, _secH, line);

                // The side labels sit just right of the section, Exterior at its top and Interior
                // with its baseline on the bottom edge.
                float sx = _left + _secW + Gap;
                text.Color = new SKColor(80, 80, 80);
                canvas.DrawText("Exterior", sx, _top + 12, SKTextAlign.Left, _font, text);
                canvas.DrawText("Interior", sx, _top + _secH, SKTextAlign.Left, _font, text);
                text.Color = SKColors.Black;
                DrawRulers(canvas, text, line);
                // The legend starts after the side column.
                if (_legend) DrawLegend(canvas, text, fill, line, _left + _secW + _sideW);
            }

            /// <summary>
            /// Paints the material elements' values through the colormap into an image at twice the
            /// picture's resolution: each element as two triangles, the values interpolated linearly
            /// within each (in value space, so every pixel takes a colour of the map).
            /// </summary>
            private void DrawField(SKCanvas canvas)
            {
                // The field is painted at twice the resolution and drawn back at picture size with
                // linear filtering, which smooths the triangle edges.
                const float k = 2;
                // The colour map is sampled once at 256 steps, so each pixel needs only an index.
                var lut = Enumerable.Range(0, 256).Select(i => ColorMapper.GetColor(i, 0, 255, _map)).ToArray();
                int w = (int)Math.Ceiling(_secW * k), h = (int)Math.Ceiling(_secH * k);
                // New pixels are transparent, so anything no triangle covers shows the boundary
                // fills and background already drawn.
                var pixels = new SKColor[w * h];
                var tx = new double[3]; var ty = new double[3]; var tv = new double[3];
                for (int ei = 0; ei < _elements.Count; ei++)
                {
                    var e = _elements[ei];
                    if (e.IsBoundary) continue;
                    // The quadrilateral is split along its diagonal 0–2 into two triangles.
                    foreach (var tri in new[] { new[] { 0, 1, 2 }, new[] { 0, 2, 3 } })
                    {
                        for (int c = 0; c < 3; c++)
                        {
                            var n = _nodes[e.NodeIds[tri[c]]];
                            (tx[c], ty[c]) = (n.X * _s * k, n.Y * _s * k);
                            tv[c] = _mode == VisualizationType.HeatFlux ? _values[ei] : _values[e.NodeIds[tri[c]]];
                        }
                        // Denominator of the barycentric coordinates; triangles of zero area are
                        // skipped.
                        double det = (ty[1] - ty[2]) * (tx[0] - tx[2]) + (tx[2] - tx[1]) * (ty[0] - ty[2]);
                        if (Math.Abs(det) < 1e-12) continue;
                        // Only the triangle's bounding box, clipped to the image, is scanned.
                        int x0 = Math.Max(0, (int)Math.Floor(tx.Min())), x1 = Math.Min(w - 1, (int)Math.Ceiling(tx.Max()));
                        int y0 = Math.Max(0, (int)Math.Floor(ty.Min())), y1 = Math.Min(h - 1, (int)Math.Ceiling(ty.Max()));
                        for (int py = y0; py <= y1; py++)
                            for (int px = x0; px <= x1; px++)
                            {
                                double x = px + 0.5, y = py + 0.5;
                                double a = ((ty[1] - ty[2]) * (x - tx[2]) + (tx[2] - tx[1]) * (y - ty[2])) / det;
                                double b = ((ty[2] - ty[0]) * (x - tx[2]) + (tx[0] - tx[2]) * (y - ty[2])) / det;
                                // The small negative tolerance lets pixel centres lying exactly on
                                // a shared edge be painted, so no gaps appear; the triangle drawn
                                // later wins.
                                const double eps = -1e-6;
                                if (a < eps || b < eps || 1 - a - b < eps) continue;
                                double v = a * tv[0] + b * tv[1] + (1 - a - b) * tv[2];
                                // With _min = 0 and _max = 20, v = 5 gives 0.25 and index
                                // round(63.75) = 64. Values outside the range are clamped to the
                                // ends of the map.
                                pixels[py * w + px] = lut[(int)Math.Round(255 * Math.Clamp((v - _min) / (_max - _min), 0, 1))];
                            }
                    }
                }
                using var bitmap = new SKBitmap(w, h) { Pixels = pixels };
                using var image = SKImage.FromBitmap(bitmap);
                // Because of the rounding up to whole pixels, the image can reach up to half a
                // point past the section's edge.
                canvas.DrawImage(image, SKRect.Create(_left, _top, w / k, h / k), new SKSamplingOptions(SKFilterMode.Linear));
            }

            private void DrawRulers(SKCanvas canvas, SKPaint text, SKPaint line)
            {
                // Ruler units per metre: 100 cm, or about 39.37 inches.
                double perMetre = _imperial ? 1 / 0.0254 : 100;
                double[] steps = _imperial ? new[] { 0.125, 0.25, 0.5, 1, 2, 3, 6, 12, 24, 48, 96 } : new[] { 0.1, 0.2, 0.5, 1, 2, 5, 10, 20, 50, 100, 200, 500 };
                double pxPerUnit = _s / perMetre;
                // The smallest step at least 45 px apart, else the largest step. At _s = 833 px/m
                // there are 8.33 px per cm, so 5 cm (42 px) is too close and 10 cm (83 px) is
                // chosen.
                double step = steps.FirstOrDefault(st => st * pxPerUnit >= 45, steps[^1]);
                // Number of minor divisions per step: 5 in metric, 4 in inches.
                int minor = _imperial ? 4 : 5;
                line.StrokeWidth = 1;
                void Ruler(double length, Func<double, SKPoint> at, SKPoint tick, SKPoint labelOffset, SKTextAlign align)
                {
                    double units = length * perMetre;
                    // Walks the minor ticks up to the ruler's length. The 1e-9 tolerance keeps a
                    // tick that falls exactly on the end.
                    for (int i = 0; i * step / minor <= units + 1e-9; i++)
                    {
                        var p = at(i * step / minor / perMetre);
                        bool major = i % minor == 0;
                        // Minor ticks closer than 4 px are left out. In the example above they are
                        // 2 cm, or 16.7 px, apart and are drawn.
                        if (!major && step / minor * pxPerUnit < 4) continue;
                        float f = major ? 1 : 0.5f;
                        canvas.DrawLine(p, new SKPoint(p.X + tick.X * f, p.Y + tick.Y * f), line);
                        // For major ticks i is a multiple of minor, so the integer division gives
                        // the exact step count.
                        if (major) canvas.DrawText((i / minor * step).ToString("0.###", CultureInfo.InvariantCulture), p.X + labelOffset.X, p.Y + labelOffset.Y, align, _small, text);
                    }
                }
                // The depth ruler runs down the section's left edge, with its ticks pointing left
                // and its labels right-aligned.
                Ruler(_c.Layers.Sum(l => l.Thickness), d => P(0, d) + new SKPoint(-3, 0), new SKPoint(-7, 0), new SKPoint(-12, 4), SKTextAlign.Right);
                // The width ruler runs along the section's bottom edge, with its ticks pointing
                // down and its labels centred below them.
                Ruler(_c.UnitLength, d => P(d, _c.Layers.Sum(l => l.Thickness)) + new SKPoint(0, 3), new SKPoint(0, 7), new SKPoint(0, 22), SKTextAlign.Center);
                canvas.DrawText(_imperial ? "in" : "cm", _left - 12, _top + _secH + 25, SKTextAlign.Right, _font, text);
            }

            private void DrawLegend(SKCanvas canvas, SKPaint text, SKPaint fill, SKPaint line, float x)
            {
                line.StrokeWidth = 1;
                // The material legend: one 22 × 16 swatch per entry, with the same fill and hatch
                // as in the section, spaced 22 px apart.
                if (_values == null)
                {
                    float y = _top;
                    foreach (var r in Entries())
                    {
                        var box = SKRect.Create(x, y, 22, 16);
                        fill.Color = r.Fill;
                        canvas.DrawRect(box, fill);
                        if (r.Hatch.HasValue) using (var p = new SKPath()) { p.AddRect(box); HatchRenderer.DrawPattern(canvas, p, r.Hatch.Value); }
                        canvas.DrawRect(box, line);
                        canvas.DrawText(r.Name ?? "", x + 30, y + 13, SKTextAlign.Left, _font, text);
                        y += 22;
                    }
                    return;
                }
                canvas.DrawText(Title, x, _top + 12, SKTextAlign.Left, _font, text);
                canvas.DrawText(Units, x, _top + 30, SKTextAlign.Left, _font, text);
                // The bar starts below the title and units lines.
                var bar = SKRect.Create(x, _top + 44, 22, _barH);
                // The range ends are passed in the opposite order to the lookup table's at the top
                // of DrawField. The gradient runs from the bar's top to its bottom, where the
                // ticks below place _max and _min.
                var colours = Enumerable.Range(0, 33).Select(i => ColorMapper.GetColor(i, 32, 0, _map)).ToArray();
                using (var shader = SKShader.CreateLinearGradient(new SKPoint(x, bar.Top), new SKPoint(x, bar.Bottom), colours, SKShaderTileMode.Clamp))
                using (var paint = new SKPaint { Shader = shader })
                    canvas.DrawRect(bar, paint);
                canvas.DrawRect(bar, line);
                foreach (var v in Ticks())
                {
                    // With _min = 10, _max = 20 and a 300 px bar, the value 15 sits 150 px above
                    // the bar's bottom.
                    float ty = bar.Bottom - (float)((v - _min) / (_max - _min)) * _barH;
                    canvas.DrawLine(bar.Right, ty, bar.Right + 5, ty, line);
                    canvas.DrawText(Format(v), bar.Right + 8, ty + 4, SKTextAlign.Left, _small, text);
                }
            }
        }
    }
}
