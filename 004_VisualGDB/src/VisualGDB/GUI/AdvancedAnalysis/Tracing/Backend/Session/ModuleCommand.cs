namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
    /// <summary>
    /// What a module controller is asked to do with the traced module (ISimpleModuleController.RunCommand):
    /// each command leads to one of the SimpleModuleState values (Load to Loaded, Unload to Unloaded,
    /// Reload replaces a Mismatched module with the one just built).
    /// </summary>
    public enum ModuleCommand
    {
        Load,
        Unload,
        Reload,
    }
}
