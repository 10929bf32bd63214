/*
 * Module states: loaded, unloaded or mismatched, with Loaded as the zero default.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
    public enum SimpleModuleState
    {
        Loaded,
        Unloaded,
        Mismatched
    }
}
