/*
 * Remembers, per persistent ID, whether the user expanded or collapsed a node against its default,
 * and lets scopes force tracked nodes open while they last. A NodeExpansionRecord joins the user
 * override with the set of scopes tracking the ID. ApplyStoredExpansion reads it when a node
 * appears, OnNodeExpandedChangedByUser updates it after user clicks, and a scope's Dispose
 * collapses and drops records nothing needs any more. StoredStates exports and imports only the
 * user overrides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

public class PersistentExpansionManager : ExpansionManagerBase
{
    /// <summary>
    /// Keyed by PersistentID; nodes without one are never stored here.
    /// </summary>
    private Dictionary<string, NodeExpansionRecord> _Records = new Dictionary<string, NodeExpansionRecord>();

    public PersistentExpansionManager() { }

    public void ApplyStoredExpansion(ITreeNode node)
    {
        string persistentID = node.PersistentID;
        if (persistentID != null)
        {
            // This subscription is what makes later user clicks on this node update _Records.
            node.NodeExpandedChangedByUser += OnNodeExpandedChangedByUser;
            NodeExpansionRecord record = _Records.GetOrDefault(persistentID);
            // With no record the node gets its default. A record without an override gives true
            // when some scope tracks the ID, and false otherwise.
            bool? isExpanded = record?.EffectiveExpanded;
            node.SetIsExpandedFromGUIThread(isExpanded.HasValue ? isExpanded.GetValueOrDefault() : node.IsDefaultExpanded, ItemState.ExpansionMode);
            return;
        }
        node.SetIsExpandedFromGUIThread(node.IsDefaultExpanded, ItemState.ExpansionMode);
    }

    private void OnNodeExpandedChangedByUser(ITreeNode node, EventArgs args)
    {
        string persistentID = node?.PersistentID;
        if (persistentID == null)
            return;

        // Example: a node whose default is collapsed and which the user opens gets true; closing
        // it again gives null, meaning no override.
        bool? expandedState = (node.IsExpanded == node.IsDefaultExpanded) ? null : node.IsExpanded;

        // An existing record takes the new override (null for the default state), and it is
        // dropped once it has none and no scope tracks it either.
        if (_Records.TryGetValue(persistentID, out NodeExpansionRecord record))
        {
            record.userOverride = expandedState;
            if (record.IsUnused)
            {
                _Records.Remove(persistentID);
                return;
            }
        }
        else if (expandedState.HasValue)
            _Records[persistentID] = new NodeExpansionRecord { userOverride = expandedState };
    }

    public override IExpansionScope CreateScope(string sourceID = null)
        => new PersistentExpansionScope(this, sourceID);

    /// <summary>
    /// Clears only the node references; overrides and scope sets stay. A record left without a node
    /// is not removed by a scope's Dispose, which finds its key through the node.
    /// </summary>
    public void ResetStoredStates()
    {
        foreach (var record in _Records.Values)
            record.node = null;
    }

    public StoredExpansion[] StoredStates
    {
        get
        {
            return _Records.Where(x => x.Value.userOverride.HasValue).ArraySelect(x => new StoredExpansion { ID = x.Key, IsExpanded = x.Value.userOverride.Value });
        }
        set
        {
            // Overrides absent from the new value become null. The records themselves are kept, so
            // scope tracking survives the import.
            foreach (var kv in _Records)
                kv.Value.userOverride = null;

            foreach (var state in value.EnsureNotNull())
                _Records.GetOrInsertNew(state.ID).userOverride = state.IsExpanded;
        }
    }

    private class NodeExpansionRecord
    {
        /// <summary>
        /// null = use the default expanded state
        /// </summary>
        public bool? userOverride;

        /// <summary>
        /// The scopes that are currently tracking this ID
        /// </summary>
        public HashSet<PersistentExpansionScope> activeScopes;

        public ExpandableNode node;

        public bool? EffectiveExpanded
        {
            get
            {
                if (userOverride.HasValue)
                    return userOverride.GetValueOrDefault();
                return activeScopes != null && activeScopes.Count > 0;
            }
        }

        /// <summary>
        /// Records that are unused can be dropped from _Records without losing any state.
        /// </summary>
        public bool IsUnused => !userOverride.HasValue && (activeScopes == null || activeScopes.Count == 0);

        public override string ToString()
        {
            return node?.ToString() ?? "???";
        }
    }

    private class PersistentExpansionScope : IExpansionScope, IDisposable
    {
        private PersistentExpansionManager _Owner;
        private readonly string _SourceID;
        private bool _Disposed;
        private List<NodeExpansionRecord> _TrackedRecords = new List<NodeExpansionRecord>();

        public PersistentExpansionScope(PersistentExpansionManager owner, string sourceID)
        {
            _Owner = owner;
            _SourceID = sourceID;
        }

        public override string ToString()
        {
            return string.Format("{0} : {1} nodes [{2}]", _SourceID, _TrackedRecords.Count, _Disposed ? "Disposed" : "Active");
        }

        public void TrackNode(ExpandableNode node)
        {
            string persistentID = node.PersistentID;
            if (persistentID == null)
                return;

            NodeExpansionRecord record = _Owner._Records.GetOrInsertNew(persistentID);
            // HashSet.Add returns false when this scope already tracks the ID, so repeated calls
            // don't add the record to _TrackedRecords twice.
            if (!(record.activeScopes ?? (record.activeScopes = new HashSet<PersistentExpansionScope>())).Add(this))
                return;

            _TrackedRecords.Add(record);
            record.node = node;
            // Tracking forces the node open without consulting its override or its default.
            if (!node.IsExpanded)
                node.SetIsExpandedFromGUIThread(true, ItemState.ExpansionMode);
        }

        public bool IsTrackingNode(ExpandableNode node)
        {
            string persistentID = node?.PersistentID;
            if (persistentID == null)
                return false;

            // True only if this scope's TrackNode added itself to the record for this ID.
            return _Owner._Records.GetOrInsertNew(persistentID).activeScopes?.Contains(this) ?? false;
        }

        public void Dispose()
        {
            _Disposed = true;
            foreach (var record in _TrackedRecords)
            {
                record.activeScopes?.Remove(this);
                // Collapses the node only when no scope still tracks it, the user set no override,
                // and the node's default is collapsed. A node that isn't an ITreeNode is left as
                // it is.
                if ((record.activeScopes?.Count ?? 0) == 0 && !record.userOverride.HasValue)
                {
                    if ((record.node as ITreeNode)?.IsDefaultExpanded == false)
                        record.node?.SetIsExpandedFromGUIThread(false, ItemState.ExpansionMode);
                }

                if (record.IsUnused)
                {
                    // The key is taken from the node, so a record whose node was cleared by
                    // ResetStoredStates stays in _Records.
                    string persistentID = record.node?.PersistentID;
                    if (persistentID != null)
                        _Owner._Records.Remove(persistentID);
                }
            }
        }
    }
}
