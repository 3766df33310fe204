// Stand-in for the host CAD program's SDK (RhinoCommon); the real SDK is not available here.
// The lists inside a Mesh.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

namespace Rhino.Geometry.Collections;

public class MeshVertexList
{
    internal readonly List<Point3f> Items = new List<Point3f>();

    internal MeshVertexList()
    {
    }

    public int Count => Items.Count;

    public Point3f this[int index]
    {
        get { return Items[index]; }
        set { Items[index] = value; }
    }

    /// <summary>Stored in single precision; returns the new vertex's index.</summary>
    public int Add(Point3d vertex)
    {
        Items.Add(new Point3f((float)vertex.X, (float)vertex.Y, (float)vertex.Z));
        return Items.Count - 1;
    }
}

public class MeshVertexColorList
{
    internal readonly List<Color> Items = new List<Color>();

    internal MeshVertexColorList()
    {
    }

    public int Count => Items.Count;

    public Color this[int index]
    {
        get { return Items[index]; }
        set { Items[index] = value; }
    }

    public int Add(Color color)
    {
        Items.Add(color);
        return Items.Count - 1;
    }
}

public class MeshFaceList : IEnumerable<MeshFace>
{
    internal readonly List<MeshFace> Items = new List<MeshFace>();
    private readonly Mesh _mesh;

    internal MeshFaceList(Mesh mesh)
    {
        _mesh = mesh;
    }

    public int Count => Items.Count;

    public MeshFace this[int index]
    {
        get { return Items[index]; }
        set { Items[index] = value; }
    }

    public int AddFace(int vertex1, int vertex2, int vertex3)
    {
        Items.Add(new MeshFace(vertex1, vertex2, vertex3));
        return Items.Count - 1;
    }

    public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4)
    {
        Items.Add(new MeshFace(vertex1, vertex2, vertex3, vertex4));
        return Items.Count - 1;
    }

    /// <summary>
    /// Splits every quad along its shorter diagonal into two triangles with the quad's winding;
    /// the two take the quad's place in the list.
    /// </summary>
    public bool ConvertQuadsToTriangles()
    {
        var result = new List<MeshFace>(Items.Count * 2);
        foreach (var f in Items)
        {
            if (!f.IsQuad)
            {
                result.Add(f);
            }
            else if (Distance(f.A, f.C) <= Distance(f.B, f.D))
            {
                result.Add(new MeshFace(f.A, f.B, f.C));
                result.Add(new MeshFace(f.A, f.C, f.D));
            }
            else
            {
                result.Add(new MeshFace(f.A, f.B, f.D));
                result.Add(new MeshFace(f.B, f.C, f.D));
            }
        }
        Items.Clear();
        Items.AddRange(result);
        return true;
    }

    public IEnumerator<MeshFace> GetEnumerator() => Items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    private double Distance(int i, int j)
    {
        var p = _mesh.Vertices[i];
        var q = _mesh.Vertices[j];
        double dx = p.X - q.X, dy = p.Y - q.Y, dz = p.Z - q.Z;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }
}

public class MeshVertexNormalList
{
    internal readonly List<Vector3f> Items = new List<Vector3f>();
    private readonly Mesh _mesh;

    internal MeshVertexNormalList(Mesh mesh)
    {
        _mesh = mesh;
    }

    public int Count => Items.Count;

    public Vector3f this[int index]
    {
        get { return Items[index]; }
        set { Items[index] = value; }
    }

    /// <summary>
    /// One unit normal per vertex: the sum of the area-weighted normals of the faces that use it
    /// (right-hand rule on the face's vertex order). False for a mesh without vertices.
    /// </summary>
    public bool ComputeNormals()
    {
        int n = _mesh.Vertices.Count;
        if (n == 0) return false;
        var sums = new Vector3d[n];
        foreach (var f in _mesh.Faces)
        {
            // (C - A) × (D - B) is twice the area normal of a quad; for a triangle (D == C) it is
            // (B - A) × (C - A).
            var normal = Vector3d.Cross(Difference(f.C, f.A), Difference(f.D, f.B));
            foreach (int v in f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C })
            {
                sums[v] = new Vector3d(sums[v].X + normal.X, sums[v].Y + normal.Y, sums[v].Z + normal.Z);
            }
        }

        Items.Clear();
        foreach (var sum in sums)
        {
            var unit = sum.Unitized();
            Items.Add(new Vector3f((float)unit.X, (float)unit.Y, (float)unit.Z));
        }
        return true;
    }

    private Vector3d Difference(int i, int j)
    {
        var p = _mesh.Vertices[i];
        var q = _mesh.Vertices[j];
        return new Vector3d(p.X - q.X, p.Y - q.Y, p.Z - q.Z);
    }
}
