// Stand-in for the host CAD program's SDK (RhinoCommon); the real SDK is not available here.
// Document layers, object attributes and document objects as plain data.
using System;
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.DocObjects;

public class Layer
{
    public string Name { get; set; }
    public Color Color { get; set; } = Color.Black;
    /// <summary>Guid.Empty for a top-level layer.</summary>
    public Guid ParentLayerId { get; set; }
    /// <summary>Given by the layer table when the layer is added (unless already set).</summary>
    public Guid Id { get; internal set; }
    /// <summary>Position in the layer table; -1 until added.</summary>
    public int Index { get; internal set; } = -1;
    public bool IsDeleted { get; internal set; }
}

public class ObjectAttributes
{
    public int LayerIndex { get; set; }
    public string Name { get; set; }

    public ObjectAttributes Duplicate()
    {
        return (ObjectAttributes)MemberwiseClone();
    }
}

public class RhinoObject
{
    internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes)
    {
        Id = Guid.NewGuid();
        Geometry = geometry;
        Attributes = attributes;
    }

    public Guid Id { get; }
    public GeometryBase Geometry { get; }
    public ObjectAttributes Attributes { get; }
}
