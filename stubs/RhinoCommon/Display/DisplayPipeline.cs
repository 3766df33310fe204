// Stand-in for the host CAD program's SDK (RhinoCommon); the real SDK is not available here.
// No rendering: the pipeline records each draw call in order, for tests and hosts to read.
using System.Collections.Generic;
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display;

public class DisplayPipeline
{
    private readonly List<Mesh> _falseColorMeshes = new List<Mesh>();
    private readonly List<(Text3d Text, Color Color)> _texts = new List<(Text3d, Color)>();
    private readonly List<(Line Line, Color Color, int Thickness)> _lines = new List<(Line, Color, int)>();

    internal DisplayPipeline()
    {
    }

    /// <summary>What the conduits reported in CalculateBoundingBox before drawing.</summary>
    public BoundingBox ConduitBoundingBox { get; internal set; } = BoundingBox.Empty;

    public IReadOnlyList<Mesh> FalseColorMeshes => _falseColorMeshes;
    public IReadOnlyList<(Text3d Text, Color Color)> Texts => _texts;
    public IReadOnlyList<(Line Line, Color Color, int Thickness)> Lines => _lines;

    /// <summary>A mesh shaded by its vertex colours.</summary>
    public void DrawMeshFalseColors(Mesh mesh)
    {
        _falseColorMeshes.Add(mesh);
    }

    public void Draw3dText(Text3d text, Color color)
    {
        _texts.Add((text, color));
    }

    public void DrawLine(Line line, Color color, int thickness)
    {
        _lines.Add((line, color, thickness));
    }
}
