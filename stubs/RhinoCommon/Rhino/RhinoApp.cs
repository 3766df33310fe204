// Stand-in for the host CAD program's SDK (RhinoCommon); the real SDK is not available here.
// The command line is the process's standard output; scripts run loaded commands by name.
using System;
using Rhino.Commands;

namespace Rhino;

public static class RhinoApp
{
    /// <summary>The host version that this stand-in reports.</summary>
    public static Version Version { get; } = new Version(8, 0, 0, 0);

    public static void WriteLine(string message)
    {
        Console.WriteLine(message);
    }

    /// <summary>
    /// Runs the loaded command whose English name is the script (case-insensitive) on the active
    /// document. As in the host's scripts, a leading "!" and "_" are dropped and a leading "-"
    /// runs it in Scripted mode; nothing else of the script language is understood. False when no
    /// such command is loaded or it did not succeed.
    /// </summary>
    public static bool RunScript(string script, bool echo)
    {
        string name = (script ?? "").Trim().TrimStart('!').Trim();
        string prefix = name.Substring(0, name.Length - name.TrimStart('_', '-').Length);
        name = name.Substring(prefix.Length);
        var mode = prefix.Contains('-') ? RunMode.Scripted : RunMode.Interactive;
        if (echo) WriteLine("Command: " + name);

        var command = Command.Find(name);
        if (command == null)
        {
            WriteLine("Unknown command: " + name);
            return false;
        }
        return command.Run(RhinoDoc.ActiveDoc, mode) == Result.Success;
    }
}
