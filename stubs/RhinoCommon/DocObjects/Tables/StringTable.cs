// Stand-in for the host CAD program's SDK (RhinoCommon); the real SDK is not available here.
// The document's user strings (saved with the model by the host).
using System.Collections.Generic;

namespace Rhino.DocObjects.Tables;

public class StringTable
{
    private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

    internal StringTable()
    {
    }

    public int Count => _values.Count;

    /// <summary>Null when the key has no value.</summary>
    public string GetValue(string key)
    {
        return _values.TryGetValue(key, out var value) ? value : null;
    }

    /// <summary>Sets the value (null removes the key) and returns the previous one.</summary>
    public string SetString(string key, string value)
    {
        string previous = GetValue(key);
        if (value == null) _values.Remove(key);
        else _values[key] = value;
        return previous;
    }
}
