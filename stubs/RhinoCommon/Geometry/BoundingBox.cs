// Stand-in for the host CAD program's SDK (RhinoCommon); the real SDK is not available here.
// An axis-aligned box; Empty (and any box with Min above Max) is not valid.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry;

public struct BoundingBox
{
    public BoundingBox(Point3d min, Point3d max)
    {
        Min = min;
        Max = max;
    }

    /// <summary>The box around the points; Empty when there are none.</summary>
    public BoundingBox(IEnumerable<Point3d> points)
    {
        this = Empty;
        foreach (var p in points) Union(new BoundingBox(p, p));
    }

    public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));

    public Point3d Min { get; set; }
    public Point3d Max { get; set; }

    public bool IsValid =>
        Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z &&
        double.IsFinite(Min.X) && double.IsFinite(Min.Y) && double.IsFinite(Min.Z) &&
        double.IsFinite(Max.X) && double.IsFinite(Max.Y) && double.IsFinite(Max.Z);

    /// <summary>From Min to Max.</summary>
    public Vector3d Diagonal => new Vector3d(Max.X - Min.X, Max.Y - Min.Y, Max.Z - Min.Z);

    /// <summary>Grows this box to hold the other one; an invalid other box changes nothing.</summary>
    public void Union(BoundingBox other)
    {
        if (!other.IsValid) return;
        if (!IsValid)
        {
            this = other;
            return;
        }
        Min = new Point3d(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z));
        Max = new Point3d(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z));
    }

    public override string ToString() => Min + " - " + Max;
}
