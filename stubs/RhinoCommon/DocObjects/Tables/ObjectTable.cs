// Stand-in for the host CAD program's SDK (RhinoCommon); the real SDK is not available here.
// A document's objects: each added geometry is copied, as the host does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables;

public class ObjectTable : IEnumerable<RhinoObject>
{
    private readonly RhinoDoc _doc;
    private readonly List<RhinoObject> _objects = new List<RhinoObject>();

    internal ObjectTable(RhinoDoc doc)
    {
        _doc = doc;
    }

    public int Count => _objects.Count;

    /// <summary>
    /// Adds a copy of the geometry with a copy of the attributes (null: layer 0, no name) and
    /// returns the new object's id; Guid.Empty for null geometry or an invalid mesh.
    /// </summary>
    public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
    {
        if (geometry == null) return Guid.Empty;
        if (geometry is Mesh mesh && !mesh.IsValid) return Guid.Empty;
        var obj = new RhinoObject(geometry.Duplicate(), attributes?.Duplicate() ?? new ObjectAttributes());
        _objects.Add(obj);
        return obj.Id;
    }

    public Guid AddMesh(Mesh mesh, ObjectAttributes attributes) => Add(mesh, attributes);

    public Guid AddPointCloud(PointCloud cloud, ObjectAttributes attributes) => Add(cloud, attributes);

    public Guid AddText(TextEntity text, ObjectAttributes attributes) => Add(text, attributes);

    public Guid AddLine(Line line, ObjectAttributes attributes) => Add(new LineCurve(line), attributes);

    /// <summary>The objects on this layer (by its index), in the order they were added.</summary>
    public RhinoObject[] FindByLayer(Layer layer)
    {
        if (layer == null) return new RhinoObject[0];
        return _objects.Where(o => o.Attributes.LayerIndex == layer.Index).ToArray();
    }

    public IEnumerator<RhinoObject> GetEnumerator() => _objects.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
