// Stand-in for the host CAD program's SDK (RhinoCommon); the real SDK is not available here.
// Commands that PlugIn.Load creates and RhinoApp.RunScript runs by English name.
using System;
using System.Collections.Generic;

namespace Rhino.Commands;

public enum Result
{
    Success = 0,
    Cancel = 1,
    Nothing = 2,
    Failure = 3,
    UnknownCommand = 4,
}

public enum RunMode
{
    Interactive = 0,
    Scripted = 1,
}

public abstract class Command
{
    private static readonly List<Command> Loaded = new List<Command>();

    public abstract string EnglishName { get; }

    protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

    internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);

    internal static void Register(Command command) => Loaded.Add(command);

    internal static Command Find(string englishName)
    {
        return Loaded.Find(c => string.Equals(c.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));
    }
}
