using MeldeTia.Tools;
using System.Collections.Generic;
using VisualGDB.Backend.Subsystems.Debugging;

public class ModuleFilterMap
{
    private Dictionary<string, bool> filters;
    public ModuleFilterMap(LiveMemoryModuleFilter[] moduleFilters)
    {
        filters = moduleFilters.ToOverridingDictionary(x => PathUtil2.ToFullPath(x.ModuleName), x => x.IsEnabled);
    }

    /// <summary>
    /// Leaves isEnabled untouched when no filter matches, so the caller's default stays in force;
    /// lookup uses the module's file name, as the keys do.
    /// </summary>
    public void GetEnabled(string moduleName, ref bool isEnabled)
    {
        bool enabled;
        if (filters.TryGetValue(PathUtil2.ToFullPath(moduleName), out enabled))
            isEnabled = enabled;
    }
    /// <summary>
    /// Returns null when moduleFilters is null, so callers must check before use.
    /// </summary>
    public static ModuleFilterMap Create(LiveMemoryModuleFilter[] moduleFilters)
    {
        if (moduleFilters != null)
            return new ModuleFilterMap(moduleFilters);
        return null;
    }
}
