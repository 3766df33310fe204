// Stand-in for the host CAD program's SDK (RhinoCommon); the real SDK is not available here.
// Enabled conduits are drawn by RhinoDoc.Views.Redraw; only the two channels the plug-in uses
// exist here.
using System.Collections.Generic;
using Rhino.Geometry;

namespace Rhino.Display;

public abstract class DisplayConduit
{
    private static readonly List<DisplayConduit> EnabledConduits = new List<DisplayConduit>();
    private bool _enabled;

    /// <summary>An enabled conduit takes part in every document's redraw, in order of enabling.</summary>
    public bool Enabled
    {
        get { return _enabled; }
        set
        {
            if (_enabled == value) return;
            _enabled = value;
            lock (EnabledConduits)
            {
                if (value) EnabledConduits.Add(this);
                else EnabledConduits.Remove(this);
            }
        }
    }

    protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
    }

    protected virtual void PostDrawObjects(DrawEventArgs e)
    {
    }

    internal static DisplayPipeline DrawAll(RhinoDoc doc)
    {
        DisplayConduit[] conduits;
        lock (EnabledConduits) conduits = EnabledConduits.ToArray();

        var pipeline = new DisplayPipeline();
        var boxArgs = new CalculateBoundingBoxEventArgs(pipeline, doc);
        foreach (var conduit in conduits) conduit.CalculateBoundingBox(boxArgs);
        pipeline.ConduitBoundingBox = boxArgs.BoundingBox;

        var drawArgs = new DrawEventArgs(pipeline, doc);
        foreach (var conduit in conduits) conduit.PostDrawObjects(drawArgs);
        return pipeline;
    }
}

public class DrawEventArgs : System.EventArgs
{
    internal DrawEventArgs(DisplayPipeline display, RhinoDoc doc)
    {
        Display = display;
        RhinoDoc = doc;
    }

    public DisplayPipeline Display { get; }
    public RhinoDoc RhinoDoc { get; }
}

public class CalculateBoundingBoxEventArgs : DrawEventArgs
{
    internal CalculateBoundingBoxEventArgs(DisplayPipeline display, RhinoDoc doc) : base(display, doc)
    {
    }

    /// <summary>The union of what the conduits included so far; starts empty.</summary>
    public BoundingBox BoundingBox { get; private set; } = BoundingBox.Empty;

    public void IncludeBoundingBox(BoundingBox box)
    {
        var union = BoundingBox;
        union.Union(box);
        BoundingBox = union;
    }
}
