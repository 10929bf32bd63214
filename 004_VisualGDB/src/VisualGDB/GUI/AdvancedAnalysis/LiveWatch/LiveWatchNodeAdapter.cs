using System.ComponentModel;
using System.Linq;
using VisualGDBExtensibility.LiveWatch;

namespace VisualGDB.GUI.AdvancedAnalysis.LiveWatch
{
    /// <summary>
    /// The row of a live watch node: named as the node, expanded or collapsed at first as the host
    /// says for a top-level row; it shows the value the node read last, and the rows of its children.
    /// </summary>
    public class LiveWatchNodeAdapter : NodeBase, INotifyPropertyChanged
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

        string _Value;
        public string Value
        {
            get => _Value;
            private set
            {
                if (_Value == value)
                    return;
                _Value = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Reads the node's value and its children again (the rows of children that stay are kept,
        /// with their own expansion) and, while the row is expanded, the children's values in turn.
        /// </summary>
        public void ReevaluateRecursively(LiveWatchChildrenRequestReason reason)
        {
            Value = Node.UpdateState(new LiveWatchUpdateContext(LiveWatchUpdateMode.Normal, IsExpanded)).Value;
            TreeNodeMapper.ApplyTransformation<GridItem, LiveWatchNodeAdapter>(Node.GetChildren(reason) ?? new ILiveWatchNode[0], Children, n => new LiveWatchNodeAdapter(n, Host));
            if (!IsExpanded)
                return;
            foreach (var child in Children.OfType<LiveWatchNodeAdapter>())
                child.ReevaluateRecursively(reason);
        }
    }
}
