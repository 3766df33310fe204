/*
 * Registers the Koala command, which toggles the panel: it closes the panel when it is visible,
 * opens it otherwise, and reports success.
 */
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace KoalaRh
{
    public class KoalaPanelCommand : Command
    {
        public KoalaPanelCommand()
        {
            // Keeps the most recently constructed command reachable through Instance.
            Instance = this;
        }

        public static KoalaPanelCommand Instance { get; private set; }

        public override string EnglishName => "Koala";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var id = KoalaPanel.PanelId;
            if (Panels.IsPanelVisible(id))
                Panels.ClosePanel(id);
            else
                Panels.OpenPanel(id);
                
            return Result.Success;
        }
    }
}
