using VisualGDBExtensibility.LiveWatch;

namespace VisualGDB.GUI.AdvancedAnalysis.LiveWatch
{
    /// <summary>
    /// Live watch nodes made through an engine.
    /// </summary>
    public static class LiveWatchEngineExtensions
    {
        public static ILiveWatchNode CreateNodeForPinnedVariable(this ILiveWatchEngine engine, IPinnedVariable variable)
        {
            return new PinnedVariableNode(engine, variable);
        }
    }
}
