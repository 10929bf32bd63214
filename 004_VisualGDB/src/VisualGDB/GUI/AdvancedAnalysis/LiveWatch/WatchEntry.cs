using VisualGDBExtensibility.LiveWatch;

namespace VisualGDB.GUI.AdvancedAnalysis.LiveWatch
{
    /// <summary>
    /// A child loaded into a dynamic child group: its live watch node.
    /// </summary>
    public class WatchEntry
    {
        public readonly ILiveWatchNode Node;

        public WatchEntry(ILiveWatchNode node)
        {
            Node = node;
        }
    }
}
