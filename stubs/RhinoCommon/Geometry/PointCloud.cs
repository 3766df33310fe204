// Stand-in for the host CAD program's SDK (RhinoCommon); the real SDK is not available here.
// Points with a colour each.
using System.Collections.Generic;
using System.Drawing;

namespace Rhino.Geometry;

public class PointCloud : GeometryBase
{
    private readonly List<Point3d> _points = new List<Point3d>();
    private readonly List<Color> _colors = new List<Color>();

    public int Count => _points.Count;

    public void Add(Point3d point, Color color)
    {
        _points.Add(point);
        _colors.Add(color);
    }

    public Point3d[] GetPoints() => _points.ToArray();

    public Color[] GetColors() => _colors.ToArray();

    public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(_points);

    public override GeometryBase Duplicate()
    {
        var copy = new PointCloud();
        copy._points.AddRange(_points);
        copy._colors.AddRange(_colors);
        return copy;
    }
}
