// Stand-in for the host CAD program's SDK (RhinoCommon); the real SDK is not available here.
// Dockable panels: a registered panel type is created when first opened, and kept; a host can
// read the instance with GetPanel. There is no window around it.
using System;
using System.Collections.Generic;
using Rhino.PlugIns;

namespace Rhino.UI;

public enum ShowPanelReason
{
    Show = 0,
    Hide = 1,
}

public interface IPanel
{
    void PanelShown(uint documentSerialNumber, ShowPanelReason reason);
    void PanelHidden(uint documentSerialNumber, ShowPanelReason reason);
    void PanelClosing(uint documentSerialNumber, bool onCloseDocument);
}

public static class Panels
{
    private class Entry
    {
        public Type PanelType;
        public string Caption;
        public object Instance;
        public bool Visible;
    }

    private static readonly Dictionary<Guid, Entry> Registered = new Dictionary<Guid, Entry>();

    /// <summary>The panel's id is its type's GUID (its GuidAttribute).</summary>
    public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, System.Drawing.Icon icon)
    {
        Registered[panelType.GUID] = new Entry { PanelType = panelType, Caption = caption };
    }

    public static bool IsPanelVisible(Guid panelId)
    {
        return Registered.TryGetValue(panelId, out var entry) && entry.Visible;
    }

    /// <summary>
    /// Creates the panel on first use (its parameterless constructor), makes it visible and, if it
    /// is an IPanel, calls PanelShown with the active document's serial number (0 if none). An
    /// unregistered id does nothing.
    /// </summary>
    public static void OpenPanel(Guid panelId)
    {
        if (!Registered.TryGetValue(panelId, out var entry)) return;
        if (entry.Instance == null) entry.Instance = Activator.CreateInstance(entry.PanelType);
        entry.Visible = true;
        (entry.Instance as IPanel)?.PanelShown(RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0, ShowPanelReason.Show);
    }

    /// <summary>Hides the panel (PanelHidden); the instance is kept for the next OpenPanel.</summary>
    public static void ClosePanel(Guid panelId)
    {
        if (!Registered.TryGetValue(panelId, out var entry) || !entry.Visible) return;
        entry.Visible = false;
        (entry.Instance as IPanel)?.PanelHidden(RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0, ShowPanelReason.Hide);
    }

    /// <summary>Host side: the panel instance, or null if it was never opened.</summary>
    public static object GetPanel(Guid panelId)
    {
        return Registered.TryGetValue(panelId, out var entry) ? entry.Instance : null;
    }

    /// <summary>Another document became active: the visible panels now show it.</summary>
    internal static void ShowAllFor(uint documentSerialNumber)
    {
        foreach (var entry in Registered.Values)
        {
            if (entry.Visible) (entry.Instance as IPanel)?.PanelShown(documentSerialNumber, ShowPanelReason.Show);
        }
    }
}
