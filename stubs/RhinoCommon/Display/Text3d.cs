// Stand-in for the host CAD program's SDK (RhinoCommon); the real SDK is not available here.
// Display-only text in a plane; without fonts its box is an estimate (see TextEntity).
using Rhino.Geometry;

namespace Rhino.Display;

public class Text3d
{
    public Text3d(string text, Plane plane, double height)
    {
        Text = text;
        TextPlane = plane;
        Height = height;
    }

    public string Text { get; set; }
    public Plane TextPlane { get; set; }
    public double Height { get; set; }

    public BoundingBox BoundingBox => TextEntity.EstimateBox(TextPlane, Text, Height);
}
