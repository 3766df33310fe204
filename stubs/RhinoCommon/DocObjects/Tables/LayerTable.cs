// Stand-in for the host CAD program's SDK (RhinoCommon); the real SDK is not available here.
// A document's layers: added layers keep their index; deleted ones stay in the table, marked.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

namespace Rhino.DocObjects.Tables;

public class LayerTable : IEnumerable<Layer>
{
    private readonly List<Layer> _layers = new List<Layer>();

    internal LayerTable()
    {
    }

    public int Count => _layers.Count;

    public Layer this[int index] => _layers[index];

    /// <summary>
    /// Adds a copy of the layer and returns its index, or -1 when the name is empty or a live
    /// layer with the same parent already has that name (names compare case-insensitively).
    /// </summary>
    public int Add(Layer layer)
    {
        if (layer == null || string.IsNullOrEmpty(layer.Name)) return -1;
        foreach (var other in _layers)
        {
            if (!other.IsDeleted && other.ParentLayerId == layer.ParentLayerId && SameName(other.Name, layer.Name)) return -1;
        }

        var added = new Layer
        {
            Name = layer.Name,
            Color = layer.Color,
            ParentLayerId = layer.ParentLayerId,
            Id = layer.Id == Guid.Empty ? Guid.NewGuid() : layer.Id,
            Index = _layers.Count
        };
        _layers.Add(added);
        return added.Index;
    }

    public int Add(string layerName, Color layerColor)
    {
        return Add(new Layer { Name = layerName, Color = layerColor });
    }

    /// <summary>Marks the layer deleted; its objects are left as they are.</summary>
    public bool Delete(int layerIndex, bool quiet)
    {
        if (layerIndex < 0 || layerIndex >= _layers.Count || _layers[layerIndex].IsDeleted) return false;
        _layers[layerIndex].IsDeleted = true;
        return true;
    }

    /// <summary>The first live layer with this name, wherever it sits in the tree; null if none.</summary>
    public Layer FindName(string layerName)
    {
        int index = Find(layerName, true);
        return index >= 0 ? _layers[index] : null;
    }

    /// <summary>Index of the first layer with this name, or -1.</summary>
    public int Find(string layerName, bool ignoreDeletedLayers)
    {
        for (int i = 0; i < _layers.Count; i++)
        {
            if (ignoreDeletedLayers && _layers[i].IsDeleted) continue;
            if (SameName(_layers[i].Name, layerName)) return i;
        }
        return -1;
    }

    /// <summary>The live layer with this id; null if none or deleted.</summary>
    public Layer FindId(Guid layerId)
    {
        foreach (var layer in _layers)
        {
            if (layer.Id == layerId && !layer.IsDeleted) return layer;
        }
        return null;
    }

    public IEnumerator<Layer> GetEnumerator() => _layers.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    private static bool SameName(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
