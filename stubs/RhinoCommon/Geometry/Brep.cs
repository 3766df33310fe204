// Stand-in for the host CAD program's SDK (RhinoCommon); the real SDK is not available here.
// There is no surface modelling here. A Brep is made from a closed mesh and meshes back to a
// copy of it; an Extrusion has no shape of its own (it only exists so that callers can test for
// it), and nothing derives from Surface.
namespace Rhino.Geometry;

public class Brep : GeometryBase
{
    private Mesh _mesh;

    private Brep()
    {
    }

    /// <summary>Null for a null or invalid mesh.</summary>
    public static Brep CreateFromMesh(Mesh mesh, bool trimmedTriangles)
    {
        if (mesh == null || !mesh.IsValid) return null;
        return new Brep { _mesh = mesh.DuplicateMesh() };
    }

    internal Mesh Mesh => _mesh;

    public override BoundingBox GetBoundingBox(bool accurate) => _mesh.GetBoundingBox(accurate);

    public override GeometryBase Duplicate() => new Brep { _mesh = _mesh.DuplicateMesh() };
}

public class Extrusion : GeometryBase
{
    /// <summary>An empty extrusion: no cached mesh, no Brep form.</summary>
    public Mesh GetMesh(MeshType meshType) => null;

    public Brep ToBrep(bool splitKinkyFaces) => null;

    public override BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Empty;

    public override GeometryBase Duplicate() => new Extrusion();
}

public abstract class Surface : GeometryBase
{
    public abstract Brep ToBrep();
}
