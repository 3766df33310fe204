// Stand-in for the host CAD program's SDK (RhinoCommon); the real SDK is not available here.
// Points and vectors as plain values.
using System;
using System.Globalization;

namespace Rhino.Geometry;

public struct Point3d
{
    public Point3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    public static Point3d operator +(Point3d point, Vector3d vector) => new Point3d(point.X + vector.X, point.Y + vector.Y, point.Z + vector.Z);

    public static Point3d operator -(Point3d point, Vector3d vector) => new Point3d(point.X - vector.X, point.Y - vector.Y, point.Z - vector.Z);

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
}

/// <summary>Single-precision point, as mesh vertices are stored.</summary>
public struct Point3f
{
    public Point3f(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
}

public struct Vector3d
{
    public Vector3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    public static Vector3d XAxis => new Vector3d(1, 0, 0);
    public static Vector3d YAxis => new Vector3d(0, 1, 0);
    public static Vector3d ZAxis => new Vector3d(0, 0, 1);

    public static Vector3d operator *(Vector3d vector, double t) => new Vector3d(vector.X * t, vector.Y * t, vector.Z * t);

    public static Vector3d operator *(double t, Vector3d vector) => vector * t;

    /// <summary>
    /// Length is internal in this stub, but RhinoCommon's Vector3d.Length is a public property.
    /// </summary>
    internal double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

    /// <summary>This vector scaled to length 1; the zero vector stays zero.</summary>
    internal Vector3d Unitized()
    {
        double length = Length;
        return length > 0 ? this * (1.0 / length) : this;
    }

    /// <summary>
    /// In this stub the cross product is internal and named Cross, while RhinoCommon makes it
    /// public as Vector3d.CrossProduct.
    /// </summary>
    internal static Vector3d Cross(Vector3d a, Vector3d b) => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
}

/// <summary>Single-precision vector, as mesh normals are stored.</summary>
public struct Vector3f
{
    public Vector3f(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
}
