/*
 * Checks picture export with SkiaSharp and the legend settings model. A small wall is discretised
 * and solved, then exported to PNG, PDF or SVG, or drawn to an in-memory image. The tests inspect
 * file signatures, SVG ruler text and the colours along one pixel column. Separate tests cover
 * per-mode legend overrides, change notification, and the enum aliases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using KoalaSolver;
using SkiaSharp;
using Xunit;

namespace Koala.Tests
{
    public class PictureTests
    {
        /// <summary>A solved 1 m strip of brick and insulation (−10 °C outside, 20 °C inside).</summary>
        private static (Construction, List<Node>, List<Element>) Wall()
        {
            var c = new Construction { Name = "Test wall", UnitLength = 1.0, TargetElementSize = 0.02 };
            c.Layers.Add(new HomogeneousLayer(0.1, Material.Brick));
            c.Layers.Add(new HomogeneousLayer(0.2, Material.Insulation));
            // `Discretize` fills the node and element lists, and `Solve` writes the field into
            // them; both must run before any export.
            Solver.Discretize(c, out var nodes, out var elements);
            Solver.Solve(c, nodes, elements);
            return (c, nodes, elements);
        }

        private static string ExportText(ExportFormat format, bool imperial)
        {
            var (c, nodes, elements) = Wall();
            // A random name keeps parallel runs apart; `Export` adds the extension itself, so the
            // file is read from `path + ext`.
            string path = Path.Combine(Path.GetTempPath(), "koala_picture_" + Guid.NewGuid().ToString("N"));
            string ext = format == ExportFormat.Pdf ? ".pdf" : format == ExportFormat.Svg ? ".svg" : ".png";
            // The null arguments leave legend limits unset, so the colour range follows the solved
            // field.
            SkiaExporter.Export(c, nodes, elements, path, format, VisualizationType.Temperature, Colormap.Viridis, null, null, true, imperial);
            // Latin-1 maps each byte to one character, so binary headers such as the PNG signature
            // byte can be compared as text.
            string text = Encoding.Latin1.GetString(File.ReadAllBytes(path + ext));
            File.Delete(path + ext);
            return text;
        }

        [Fact]
        public void ExportsStartWithTheirFormatsSignature()
        {
            Assert.StartsWith("\x89PNG", ExportText(ExportFormat.Png, false));
            Assert.StartsWith("%PDF", ExportText(ExportFormat.Pdf, false));
            Assert.Matches(@"^\s*<(\?xml|svg)", ExportText(ExportFormat.Svg, false));
        }

        /// <summary>The false-colour pixels of a column through the section, exterior (top) first.</summary>
        private static List<SKColor> Column(VisualizationType mode)
        {
            var (c, nodes, elements) = Wall();
            using var image = SkiaExporter.ExportToImage(c, nodes, elements, mode, Colormap.Viridis, null, null, true, false);
            using var bitmap = SKBitmap.FromImage(image);
            var field = new List<SKColor>();
            for (int y = 0; y < bitmap.Height; y++)
            {
                // Column 300 crosses the section; pixels where red, green and blue are equal are
                // grey, white or black (background, outlines, text) and are skipped, leaving only
                // colormap pixels.
                var p = bitmap.GetPixel(300, y);
                if (p.Red != p.Green || p.Green != p.Blue) field.Add(p);
            }
            return field;
        }

        [Fact]
        public void TemperaturePictureIsWarmInsideAndColdOutsideAndTheUniformFluxIsOneColour()
        {
            var field = Column(VisualizationType.Temperature);
            // The two ends of the colormap, position 0 and 1 on a 0 to 1 range, serve as
            // references for cold and warm.
            SKColor cold = ColorMapper.GetColor(0, 0, 1, Colormap.Viridis), warm = ColorMapper.GetColor(1, 0, 1, Colormap.Viridis);
            // The Manhattan distance over the RGB channels decides which end a pixel is closer to.
            double Distance(SKColor a, SKColor b) => Math.Abs(a.Red - b.Red) + Math.Abs(a.Green - b.Green) + Math.Abs(a.Blue - b.Blue);
            Assert.True(field.Count > 100);
            // Index 2 and the third-from-last pixel keep two pixels away from the field's edges,
            // where blending with the outline could shift the colour.
            Assert.True(Distance(field[2], cold) < Distance(field[2], warm));
            Assert.True(Distance(field[^3], warm) < Distance(field[^3], cold));
            // A homogeneous wall carries the same flux everywhere: one colour but for the layers' outline,
            // its round-off not spread over the colours.
            var flux = Column(VisualizationType.HeatFlux);
            // The most common colour must cover over 95 % of the column's coloured pixels.
            Assert.True(flux.GroupBy(p => p).Max(g => g.Count()) > 0.95 * flux.Count);
        }

        [Fact]
        public void RulersAreInInchesWhenImperialAndCentimetresOtherwise()
        {
            // The unit label is a separate SVG text element holding only the unit name.
            Assert.Matches(@"<text[^>]*>\s*in\s*</text>", ExportText(ExportFormat.Svg, true));
            Assert.Matches(@"<text[^>]*>\s*cm\s*</text>", ExportText(ExportFormat.Svg, false));
        }

        [Fact]
        public void EachModeHasItsOwnOverrides()
        {
            var legend = new LegendConfiguration { ThermalMin = 1, ThermalMax = 2, FluxMin = 3, FluxMax = 4, RhMin = 5, RhMax = 6 };
            var expected = new Dictionary<VisualizationType, (double?, double?)>
            {
                // Thermal, Flux and RH are aliases of the main modes, so these keys are the same
                // enum values as Temperature, HeatFlux and Humidity.
                [VisualizationType.Thermal] = (1, 2), [VisualizationType.Flux] = (3, 4),
                [VisualizationType.RH] = (5, 6), [VisualizationType.Geometry] = (null, null)
            };
            foreach (var (mode, pair) in expected)
            {
                legend.GetOverrides(mode, out var min, out var max);
                Assert.Equal(pair, (min, max));
            }
        }

        [Fact]
        public void ChangingASettingRaisesOnChanged()
        {
            var legend = new LegendConfiguration();
            int raised = 0;
            legend.OnChanged += () => raised++;
            legend.TickCount = legend.TickCount + 1;
            legend.ColorMap = Colormap.Magma;
            // Two distinct setters raise the event once each.
            Assert.Equal(2, raised);
        }

        [Fact]
        public void AliasesAreTheSameValues()
        {
            Assert.Equal(VisualizationType.Temperature, VisualizationType.Thermal);
            Assert.Equal(VisualizationType.HeatFlux, VisualizationType.Flux);
            Assert.Equal(VisualizationType.Humidity, VisualizationType.RelativeHumidity);
            Assert.Equal(VisualizationType.Humidity, VisualizationType.RH);
            Assert.Equal(VisualizationType.Geometry, VisualizationType.Density);
            Assert.Equal(ExportFormat.Png, ExportFormat.PNG);
            Assert.Equal(ExportFormat.Pdf, ExportFormat.PDF);
            Assert.Equal(ExportFormat.Svg, ExportFormat.SVG);
        }
    }
}
