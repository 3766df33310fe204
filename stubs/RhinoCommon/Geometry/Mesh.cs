// Stand-in for the host CAD program's SDK (RhinoCommon); the real SDK is not available here.
// A polygon mesh as plain lists: vertices, per-vertex colours and normals, triangle and quad faces.
using System.Collections.Generic;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry;

public class Mesh : GeometryBase
{
    public Mesh()
    {
        Vertices = new MeshVertexList();
        VertexColors = new MeshVertexColorList();
        Faces = new MeshFaceList(this);
        Normals = new MeshVertexNormalList(this);
    }

    public MeshVertexList Vertices { get; }
    public MeshVertexColorList VertexColors { get; }
    public MeshFaceList Faces { get; }
    public MeshVertexNormalList Normals { get; }

    /// <summary>
    /// At least one vertex and one face, every face index names a vertex, and colours and
    /// normals are either absent or one per vertex.
    /// </summary>
    public bool IsValid
    {
        get
        {
            int n = Vertices.Count;
            if (n == 0 || Faces.Count == 0) return false;
            if (VertexColors.Count != 0 && VertexColors.Count != n) return false;
            if (Normals.Count != 0 && Normals.Count != n) return false;
            foreach (var f in Faces)
            {
                if (f.A < 0 || f.B < 0 || f.C < 0 || f.D < 0 || f.A >= n || f.B >= n || f.C >= n || f.D >= n) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Removes the vertices that no face uses (with their colours and normals) and renumbers the
    /// faces.
    /// </summary>
    public bool Compact()
    {
        int n = Vertices.Count;
        var newIndex = new int[n];
        for (int i = 0; i < n; i++) newIndex[i] = -1;
        foreach (var f in Faces)
        {
            foreach (int v in new[] { f.A, f.B, f.C, f.D })
            {
                if (v < 0 || v >= n) return false;
                newIndex[v] = 0;
            }
        }

        int next = 0;
        for (int i = 0; i < n; i++)
        {
            if (newIndex[i] >= 0) newIndex[i] = next++;
        }
        if (next == n) return true;

        KeepUsed(Vertices.Items, newIndex);
        if (VertexColors.Count == n) KeepUsed(VertexColors.Items, newIndex);
        if (Normals.Count == n) KeepUsed(Normals.Items, newIndex);
        for (int i = 0; i < Faces.Count; i++)
        {
            var f = Faces[i];
            Faces.Items[i] = new MeshFace(newIndex[f.A], newIndex[f.B], newIndex[f.C], newIndex[f.D]);
        }
        return true;
    }

    public Mesh DuplicateMesh()
    {
        var copy = new Mesh();
        copy.Vertices.Items.AddRange(Vertices.Items);
        copy.VertexColors.Items.AddRange(VertexColors.Items);
        copy.Faces.Items.AddRange(Faces.Items);
        copy.Normals.Items.AddRange(Normals.Items);
        return copy;
    }

    public override GeometryBase Duplicate() => DuplicateMesh();

    /// <summary>The box around all vertices; Empty for a mesh without vertices.</summary>
    public override BoundingBox GetBoundingBox(bool accurate)
    {
        var box = BoundingBox.Empty;
        foreach (var v in Vertices.Items)
        {
            var p = new Point3d(v.X, v.Y, v.Z);
            box.Union(new BoundingBox(p, p));
        }
        return box;
    }

    /// <summary>A copy of the closed mesh that the Brep was made from; null if it has none.</summary>
    public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
    {
        if (brep?.Mesh == null) return null;
        return new[] { brep.Mesh.DuplicateMesh() };
    }

    /// <summary>
    /// A closed box mesh with outward quads, xCount × yCount × zCount divisions along the edges
    /// (the sides do not share vertices). Null for an invalid box or a count below 1.
    /// </summary>
    public static Mesh CreateFromBox(BoundingBox box, int xCount, int yCount, int zCount)
    {
        if (!box.IsValid || xCount < 1 || yCount < 1 || zCount < 1) return null;
        var d = box.Diagonal;
        var x = new Vector3d(d.X, 0, 0);
        var y = new Vector3d(0, d.Y, 0);
        var z = new Vector3d(0, 0, d.Z);
        Point3d min = box.Min, max = box.Max;

        // Each side runs u then v so that u × v points out of the box.
        var mesh = new Mesh();
        AddGrid(mesh, min, y, yCount, x, xCount);
        AddGrid(mesh, new Point3d(min.X, min.Y, max.Z), x, xCount, y, yCount);
        AddGrid(mesh, min, x, xCount, z, zCount);
        AddGrid(mesh, new Point3d(min.X, max.Y, min.Z), z, zCount, x, xCount);
        AddGrid(mesh, min, z, zCount, y, yCount);
        AddGrid(mesh, new Point3d(max.X, min.Y, min.Z), y, yCount, z, zCount);
        return mesh;
    }

    private static void AddGrid(Mesh mesh, Point3d origin, Vector3d u, int uCount, Vector3d v, int vCount)
    {
        int first = mesh.Vertices.Count;
        for (int j = 0; j <= vCount; j++)
        {
            for (int i = 0; i <= uCount; i++)
            {
                mesh.Vertices.Add(origin + u * ((double)i / uCount) + v * ((double)j / vCount));
            }
        }
        for (int j = 0; j < vCount; j++)
        {
            for (int i = 0; i < uCount; i++)
            {
                int a = first + j * (uCount + 1) + i;
                mesh.Faces.AddFace(a, a + 1, a + uCount + 2, a + uCount + 1);
            }
        }
    }

    private static void KeepUsed<T>(List<T> items, int[] newIndex)
    {
        var kept = new List<T>(items.Count);
        for (int i = 0; i < items.Count; i++)
        {
            if (newIndex[i] >= 0) kept.Add(items[i]);
        }
        items.Clear();
        items.AddRange(kept);
    }
}

/// <summary>A triangle (C == D) or a quad, by vertex indices.</summary>
public struct MeshFace
{
    public MeshFace(int a, int b, int c) : this(a, b, c, c)
    {
    }

    public MeshFace(int a, int b, int c, int d)
    {
        A = a;
        B = b;
        C = c;
        D = d;
    }

    public int A { get; set; }
    public int B { get; set; }
    public int C { get; set; }
    public int D { get; set; }

    public bool IsQuad => C != D;
    public bool IsTriangle => C == D;
}
