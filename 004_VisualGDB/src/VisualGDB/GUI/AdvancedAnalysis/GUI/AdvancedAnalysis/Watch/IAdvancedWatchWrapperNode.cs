/*
 * Contract for a node that wraps an advanced watch item and exposes it.
 */
using VisualGDB.Backend.AdvancedAnalysis;
using VisualGDBExtensibility.LiveWatch;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch
{
    public interface IAdvancedWatchWrapperNode
    {
        IAdvancedWatchItem Watch { get; }
    }
}
