// Stand-in for the host CAD program's SDK (RhinoCommon); the real SDK is not available here.
// The base of document geometry, and the meshing options that the plug-in names.
namespace Rhino.Geometry;

public abstract class GeometryBase
{
    /// <summary>The box around the geometry; <paramref name="accurate"/> makes no difference here.</summary>
    public abstract BoundingBox GetBoundingBox(bool accurate);

    public abstract GeometryBase Duplicate();
}

public class MeshingParameters
{
    public static MeshingParameters FastRenderMesh => new MeshingParameters();
}

public enum MeshType
{
    Default = 0,
    Render = 1,
    Analysis = 2,
    Preview = 3,
    Any = 4,
}
