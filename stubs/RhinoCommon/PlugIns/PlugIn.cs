// Stand-in for the host CAD program's SDK (RhinoCommon); the real SDK is not available here.
// A plug-in, and the host's loading of it: Load creates the plug-in, calls OnLoad, then creates
// the assembly's commands so that RhinoApp.RunScript can find them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Rhino.Commands;

namespace Rhino.PlugIns;

public enum LoadReturnCode
{
    ErrorNoDialog = -1,
    ErrorShowDialog = 0,
    Success = 1,
}

public abstract class PlugIn
{
    private static readonly Dictionary<Type, PlugIn> Loaded = new Dictionary<Type, PlugIn>();

    protected virtual LoadReturnCode OnLoad(ref string errorMessage)
    {
        return LoadReturnCode.Success;
    }

    /// <summary>
    /// Host side: loads the one PlugIn class in the assembly (a plug-in loads once; later calls
    /// return the same instance). Throws when the assembly has no or several plug-in classes, or
    /// when OnLoad does not return Success.
    /// </summary>
    public static PlugIn Load(Assembly assembly)
    {
        var types = assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(PlugIn)) && !t.IsAbstract).ToList();
        if (types.Count != 1)
            throw new InvalidOperationException($"{assembly.GetName().Name} holds {types.Count} plug-in classes; one is needed.");
        if (Loaded.TryGetValue(types[0], out var loaded)) return loaded;

        var plugIn = (PlugIn)Activator.CreateInstance(types[0]);
        string errorMessage = null;
        var code = plugIn.OnLoad(ref errorMessage);
        if (code != LoadReturnCode.Success)
            throw new InvalidOperationException($"{types[0].Name} did not load ({code}): {errorMessage}");
        Loaded[types[0]] = plugIn;

        foreach (var type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Command)) && !t.IsAbstract))
        {
            Command.Register((Command)Activator.CreateInstance(type));
        }
        return plugIn;
    }
}
