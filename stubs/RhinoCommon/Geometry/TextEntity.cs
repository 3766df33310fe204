// Stand-in for the host CAD program's SDK (RhinoCommon); the real SDK is not available here.
// Text objects for the document.
namespace Rhino.Geometry;

public enum TextJustification
{
    None = 0,
    BottomLeft = 65537,
}

public class TextEntity : GeometryBase
{
    public Plane Plane { get; set; }
    public string PlainText { get; set; }
    public double TextHeight { get; set; } = 1.0;
    public TextJustification Justification { get; set; }

    public override BoundingBox GetBoundingBox(bool accurate) => EstimateBox(Plane, PlainText, TextHeight);

    public override GeometryBase Duplicate() => (TextEntity)MemberwiseClone();

    /// <summary>
    /// There are no fonts here: a line of text is taken as 0.6 × height wide per character and one
    /// height tall, from the plane's origin along its X and Y axes.
    /// </summary>
    internal static BoundingBox EstimateBox(Plane plane, string text, double height)
    {
        var width = plane.XAxis * (0.6 * height * (text?.Length ?? 0));
        var up = plane.YAxis * height;
        var o = plane.Origin;
        return new BoundingBox(new[] { o, o + width, o + up, o + width + up });
    }
}
