/*
 * Reference-counts expansion requests per node across scopes. The first scope to track a node
 * remembers whether it was already open, and expands it if not. The node collapses again only when
 * the last tracking scope is disposed and the node was not open before tracking began. Example: a
 * collapsed node tracked by scopes A and B stays open after A is disposed and closes after B is
 * disposed.
 */
using System;
using System.Collections.Generic;

public class SharedExpansionManager : ExpansionManagerBase
{
    public override IExpansionScope CreateScope(string sourceID = null)
    {
        return new ExpansionScope(this);
    }

    /// <summary>
    /// Shared by all scopes of this manager. An entry exists only while at least one scope tracks
    /// the node.
    /// </summary>
    private readonly Dictionary<ExpandableNode, ExpansionRefCount> _RefCounts = new Dictionary<ExpandableNode, ExpansionRefCount>();

    public SharedExpansionManager() { }

    private class ExpansionRefCount
    {
        /// <summary>
        /// The node was already expanded before the first scope started tracking it
        /// </summary>
        public readonly bool KeepExpanded;

        private readonly HashSet<ExpansionScope> _Scopes = new HashSet<ExpansionScope>();

        public ExpansionRefCount(bool keepExpanded)
        {
            KeepExpanded = keepExpanded;
        }

        public void AddScope(ExpansionScope scope)
        {
            _Scopes.Add(scope);
        }

        public void RemoveScope(ExpansionScope scope, ExpandableNode node, SharedExpansionManager owner)
        {
            _Scopes.Remove(scope);
            // The last scope has left, so the entry is dropped and the node returns to collapsed
            // unless it was open before tracking started.
            if (_Scopes.Count == 0)
            {
                owner._RefCounts.Remove(node);
                if (!KeepExpanded)
                    node.SetIsExpandedFromGUIThread(false, ItemState.ExpansionMode);
            }
        }
    }

    private class ExpansionScope : IExpansionScope, IDisposable
    {
        private readonly SharedExpansionManager _Owner;
        private bool _Disposed;
        private readonly Dictionary<ExpandableNode, ExpansionRefCount> _TrackedNodes = new Dictionary<ExpandableNode, ExpansionRefCount>();

        public ExpansionScope(SharedExpansionManager owner)
        {
            _Owner = owner;
        }

        public void TrackNode(ExpandableNode node)
        {
            // A disposed scope ignores new nodes, and tracking the same node twice counts only
            // once.
            if (_Disposed || _TrackedNodes.ContainsKey(node))
                return;

            if (!_Owner._RefCounts.TryGetValue(node, out ExpansionRefCount refCount))
            {
                // The state is captured before expanding, so KeepExpanded reflects the node as it
                // was before any scope, not the effect of this one.
                refCount = new ExpansionRefCount(node.IsExpanded);
                _Owner._RefCounts.Add(node, refCount);
                if (!refCount.KeepExpanded)
                    node.SetIsExpandedFromGUIThread(true, ItemState.ExpansionMode);
            }

            refCount.AddScope(this);
            _TrackedNodes.Add(node, refCount);
        }

        public bool IsTrackingNode(ExpandableNode node)
        {
            return _TrackedNodes.ContainsKey(node);
        }

        public void Dispose()
        {
            // A repeated Dispose does nothing, so no scope is removed from a count twice.
            if (_Disposed)
                return;

            foreach (var kv in _TrackedNodes)
                kv.Value.RemoveScope(this, kv.Key, _Owner);
            _TrackedNodes.Clear();
            _Disposed = true;
        }
    }
}
