/*
 * Contract for a watch collection: it exposes a factory and a node tree, replaces top-level
 * watches from requests, removes watches, and returns a ProgressPhase when filtering an item's
 * visibility.
 */
using VisualGDB.Backend.AdvancedAnalysis;
using VisualGDBExtensibility.LiveWatch;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch
{
    public interface IAdvancedWatchCollection
    {
        IAdvancedWatchFactory Factory { get; }
        void ReplaceWatch(TopLevelWatchNodeBase node, AdvancedWatchRequest request);
        void RemoveWatch(AdvancedWatchNode node);
        Dravidor.GUI.Portable.Converters.LinearTreePresenterWithEvents GetNodeTree();
        ProgressPhase FilterVisibility(GridItem node);
    }
}
