using VisualGDBExtensibility.LiveWatch;

namespace VisualGDB.GUI.AdvancedAnalysis.LiveWatch
{
    /// <summary>
    /// The row of a live watch node: named as the node, expanded or collapsed at first as the host
    /// says for a top-level row.
    /// </summary>
    public class LiveWatchNodeAdapter : NodeBase
    {
        public ILiveWatchNode Node { get; }
        public IWatchHost Host { get; }

        public LiveWatchNodeAdapter(ILiveWatchNode node, IWatchHost host) : base(node.Name)
        {
            Node = node;
            Host = host;
            if (host is IHostCapabilities capabilities)
                IsExpanded = !capabilities.IsDefaultCollapsed(false);
        }
    }
}
