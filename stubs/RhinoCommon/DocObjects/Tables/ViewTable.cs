// Stand-in for the host CAD program's SDK (RhinoCommon); the real SDK is not available here.
// There are no views to render; a redraw runs the enabled display conduits through a recording
// pipeline and keeps it, so that a test can read what was drawn.
using Rhino.Display;

namespace Rhino.DocObjects.Tables;

public class ViewTable
{
    private readonly RhinoDoc _doc;

    internal ViewTable(RhinoDoc doc)
    {
        _doc = doc;
    }

    /// <summary>What the last Redraw drew; null before the first.</summary>
    public DisplayPipeline LastDrawn { get; private set; }

    public int RedrawCount { get; private set; }

    /// <summary>
    /// Asks every enabled conduit for its bounding box, then lets each draw (PostDrawObjects) into
    /// a new recording pipeline, which becomes LastDrawn. Exceptions from a conduit propagate.
    /// </summary>
    public void Redraw()
    {
        LastDrawn = DisplayConduit.DrawAll(_doc);
        RedrawCount++;
    }
}
