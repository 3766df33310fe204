// Stand-in for the host CAD program's SDK (RhinoCommon); the real SDK is not available here.
// Only what the plug-in calls, as plain data, plus host-side methods that create, open, activate
// and close documents and raise the document events.
using System;
using System.Collections.Generic;
using Rhino.DocObjects.Tables;

namespace Rhino;

public class RhinoDoc : IDisposable
{
    private static readonly Dictionary<uint, RhinoDoc> OpenDocs = new Dictionary<uint, RhinoDoc>();
    private static uint _lastSerialNumber;
    private static RhinoDoc _activeDoc;
    private UnitSystem _modelUnitSystem = UnitSystem.Millimeters;

    private RhinoDoc()
    {
        RuntimeSerialNumber = ++_lastSerialNumber;
        Strings = new StringTable();
        Layers = new LayerTable();
        Objects = new ObjectTable(this);
        Views = new ViewTable(this);
    }

    public static event EventHandler<DocumentEventArgs> NewDocument;
    public static event EventHandler<DocumentEventArgs> EndOpenDocument;
    public static event EventHandler<DocumentEventArgs> DocumentPropertiesChanged;

    /// <summary>
    /// Set by the host. Setting another open document tells the visible panels that it is now the
    /// one they show (PanelShown with its serial number).
    /// </summary>
    public static RhinoDoc ActiveDoc
    {
        get { return _activeDoc; }
        set
        {
            if (_activeDoc == value) return;
            _activeDoc = value;
            if (value != null) Rhino.UI.Panels.ShowAllFor(value.RuntimeSerialNumber);
        }
    }

    /// <summary>Starts at 1 and is never reused; 0 means no document.</summary>
    public uint RuntimeSerialNumber { get; }

    public StringTable Strings { get; }
    public LayerTable Layers { get; }
    public ObjectTable Objects { get; }
    public ViewTable Views { get; }

    /// <summary>Changing the units of an open document raises DocumentPropertiesChanged.</summary>
    public UnitSystem ModelUnitSystem
    {
        get { return _modelUnitSystem; }
        set
        {
            if (_modelUnitSystem == value) return;
            _modelUnitSystem = value;
            if (OpenDocs.ContainsKey(RuntimeSerialNumber)) Raise(DocumentPropertiesChanged, this);
        }
    }

    /// <summary>Null for 0, unknown and closed documents.</summary>
    public static RhinoDoc FromRuntimeSerialNumber(uint serialNumber)
    {
        return OpenDocs.TryGetValue(serialNumber, out var doc) ? doc : null;
    }

    /// <summary>
    /// Host side: a new empty document (millimetres; the template name is not read here). Raises
    /// NewDocument. It does not become the active document until the host sets ActiveDoc.
    /// </summary>
    public static RhinoDoc Create(string modelTemplateFileName)
    {
        var doc = new RhinoDoc();
        OpenDocs[doc.RuntimeSerialNumber] = doc;
        Raise(NewDocument, doc);
        return doc;
    }

    /// <summary>
    /// Host side, in place of reading a model file: readContent fills the new document (units,
    /// layers, objects, strings) before it is registered, then EndOpenDocument is raised.
    /// </summary>
    public static RhinoDoc Open(Action<RhinoDoc> readContent)
    {
        var doc = new RhinoDoc();
        readContent?.Invoke(doc);
        OpenDocs[doc.RuntimeSerialNumber] = doc;
        Raise(EndOpenDocument, doc);
        return doc;
    }

    /// <summary>Host side: closes the document; if it was active there is no active document.</summary>
    public void Dispose()
    {
        OpenDocs.Remove(RuntimeSerialNumber);
        if (_activeDoc == this) _activeDoc = null;
    }

    private static void Raise(EventHandler<DocumentEventArgs> handler, RhinoDoc doc)
    {
        handler?.Invoke(null, new DocumentEventArgs(doc));
    }
}

public class DocumentEventArgs : EventArgs
{
    internal DocumentEventArgs(RhinoDoc document)
    {
        Document = document;
    }

    public RhinoDoc Document { get; }
}
