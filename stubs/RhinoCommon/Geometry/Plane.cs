// Stand-in for the host CAD program's SDK (RhinoCommon); the real SDK is not available here.
// Planes, lines and the curve object a line becomes in a document.
namespace Rhino.Geometry;

public struct Plane
{
    /// <summary>
    /// XAxis is xDirection made unit length; YAxis is yDirection made perpendicular to it and
    /// unit length; ZAxis = XAxis × YAxis.
    /// </summary>
    public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
    {
        Origin = origin;
        XAxis = xDirection.Unitized();
        ZAxis = Vector3d.Cross(XAxis, yDirection).Unitized();
        YAxis = Vector3d.Cross(ZAxis, XAxis);
    }

    public Point3d Origin { get; set; }
    public Vector3d XAxis { get; set; }
    public Vector3d YAxis { get; set; }
    public Vector3d ZAxis { get; set; }
}

public struct Line
{
    public Line(Point3d from, Point3d to)
    {
        From = from;
        To = to;
    }

    public Point3d From { get; set; }
    public Point3d To { get; set; }
}

public class LineCurve : GeometryBase
{
    public LineCurve(Line line)
    {
        Line = line;
    }

    public Line Line { get; set; }

    public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(new[] { Line.From, Line.To });

    public override GeometryBase Duplicate() => new LineCurve(Line);
}
