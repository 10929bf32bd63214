/*
 * Shows a semantic outline as GUI rows and keeps the selected row in step with the editor caret.
 * LoadOutline wraps the incoming outline and keeps a cloned version mapping. It flattens the
 * nodes, optionally filters them through the active HighlightScope, raises the row source event
 * and then reselects from the last known caret position. Caret moves from the host reach
 * UpdateSelection through OnCaretMoved. SetCaret writes the host caret under a shared recursion
 * guard, so that move does not feed back into selection. BeginScope installs a HighlightScope, and
 * CollapseUnchanged decides whether ActiveFilter is handed to the row presenter.
 */
using System;
using MeldeTia.Text;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.Documents;
using ZalmeZa.Tools;

public class OutlinePresenter : IDisposable
{
    WrappedSemanticOutline _WrappedSemanticOutline;
    /// <summary>
    /// Cloned in LoadOutline and disposed when replaced or in Dispose; while null, coordinates pass
    /// through unmapped.
    /// </summary>
    VersionMapping _AdjustmentMappings;

    /// <summary>
    /// Last caret position from the host. It is replayed after each load and whenever NodesListener
    /// is assigned.
    /// </summary>
    SourceCoordinates _LastCoordinates = SourceCoordinates.Invalid;

    readonly DocumentContext _documentContext;
    private readonly ICaretHost _documentManager;
    private readonly RowPresenter _rowPresenter;

    public readonly IWritableValueSource<SemanticOutlinePreferences> optionsStore;

    public readonly PersistentExpansionManager rowTable = new PersistentExpansionManager();
    readonly RowSourceStore<OutlinePresenter, OutlineNodesEventArgs, Priority> _RowSource = new RowSourceStore<OutlinePresenter, OutlineNodesEventArgs, Priority>();
    /// <summary>
    /// Shared by SetCaret and OnCaretMoved, so a caret move made by SetCaret itself is ignored.
    /// </summary>
    RecursionBreaker _SuppressOutlineSelectionUpdate = new RecursionBreaker();

    /// <summary>
    /// The "caret" expansion scope from the last selection update. It is disposed and replaced each
    /// time a primary node is resolved.
    /// </summary>
    IExpansionScope _LastPresentableOutlineContext;
    HighlightScope _ThreeWayMergeContext;
    /// <summary>
    /// While a HighlightScope is active, this lets only the first LoadOutline after BeginScope
    /// through; later loads return early until the scope is dropped or replaced.
    /// </summary>
    bool _WaitingForSemanticTree;
    OutlineFilter _ActiveFilter;
    IRowUpdateHost _NodesListener;

    public OutlinePresenter(ICaretHost documentManager, DocumentContext documentContext, RowPresenter rowPresenter, IWritableValueSource<SemanticOutlinePreferences> optionsStore)
    {
        _documentManager = documentManager;
        _documentContext = documentContext;
        _rowPresenter = rowPresenter;
        this.optionsStore = optionsStore;

        // Unsubscribed in Dispose.
        _documentManager.CaretMoved += OnCaretMoved;
    }

    void OnCaretMoved(SourceCoordinates coords)
    {
        // The guard is disposed straight after the check, so this only detects whether SetCaret's
        // guarded assignment is running. In that case neither _LastCoordinates nor the selection
        // changes.
        using (var guard = _SuppressOutlineSelectionUpdate.EnsureNotRunningAlready())
        {
            if (!guard.Proceed)
                return;
        }
        _LastCoordinates = coords;
        UpdateSelection(coords);
    }

    /// <summary>
    /// Produces null when both counts are zero. For example, added 2 and removed 1 gives " (",
    /// "+2", ", ", "-1", ")", while added 3 and removed 0 gives " (", "+3", ")".
    /// </summary>
    public static ColoredTextBlockCollection MakeDiffSummary(int added, int removed)
    {
        if (added == 0 && removed == 0)
            return null;

        var blocks = new List<ColoredTextBlock> { new ColoredTextBlock(" (", 0, 0) };
        if (added > 0)
            blocks.Add(new ColoredTextBlock(string.Format("+{0}", added), 1, 0));
        if (added > 0 && removed > 0)
            blocks.Add(new ColoredTextBlock(", ", 0, 0));
        if (removed > 0)
            blocks.Add(new ColoredTextBlock(string.Format("-{0}", removed), 2, 0));
        blocks.Add(new ColoredTextBlock(")", 0, 0));
        return new ColoredTextBlockCollection(typeof(DiffTextKind), blocks.ToArray());
    }

    public class CaretArgs : UpdateReason
    {
        public CaretArgs() { }
    }

    public PresentableSemanticOutlineNode[] Nodes { get; private set; }

    public event EventHandler CaretMoved;

    public PresentableSemanticOutlineNode SelectedNode { get; private set; }

    public event EventHandler<SelectionChangedArgs<PresentableSemanticOutlineNode, UpdateReason>> SelectedNodeChanged;

    event Action OutlineLoaded;

    /// <summary>
    /// Raises SelectedNodeChanged only when the value actually differs, passing the new node, the
    /// reason and the previous node.
    /// </summary>
    public void SetSelectedNode(PresentableSemanticOutlineNode newValue, UpdateReason sender)
    {
        if (SelectedNode == newValue)
            return;

        var oldValue = SelectedNode;
        SelectedNode = newValue;
        SelectedNodeChanged?.Invoke(this, new SelectionChangedArgs<PresentableSemanticOutlineNode, UpdateReason>(newValue, sender, oldValue));
    }

    void UpdateSelection(SourceCoordinates coords)
    {
        // With no mapping the conditional call yields null rather than false, so selection
        // proceeds on raw coordinates. Only a failed conversion aborts.
        if (((CoordinateConverter)_AdjustmentMappings)?.TryConvertCoordinate(ref coords, false, SnapSupport.MappingMode.Default) == false)
            return;

        // Skips the resolve work when nothing listens to rows or to selection changes.
        if (NodesListener != null || SelectedNodeChanged != null)
        {
            SelectionResolver.SelectionResult ctx = SelectionResolver.ResolveSelection(coords, SelectedNode, Nodes);
            ctx.BuildSelectionInfo();
            using (NodesListener?.HoldRowUpdating())
            {
                var newSelection = rowTable.CreateScope("caret");
                if (ctx.PrimaryNode != null)
                {
                    PresentableSemanticOutlineNode newExpanded = null;
                    // Ancestors in the chain before the first node flagged CanAutoSelectFromRange
                    // are skipped. That first flagged node becomes the selection, and every later
                    // node is tracked in the new scope. If no node is flagged, newExpanded stays
                    // null and the selection is cleared.
                    foreach (var n in ctx.PrimaryNode.WalkParentChain(true).SkipWhile(x => (x.InnerNode.Flags & SemanticOutlineNodeFlags.CanAutoSelectFromRange) == 0))
                    {
                        if (newExpanded == null)
                            newExpanded = n;
                        if (n != newExpanded)
                            newSelection.TrackNode(n);
                    }

                    // Carries tracking of the primary node over from the previous scope before
                    // that scope is disposed.
                    if (_LastPresentableOutlineContext?.IsTrackingNode(ctx.PrimaryNode) ?? false)
                        newSelection.TrackNode(ctx.PrimaryNode);

                    ActionDisposable.DisposeAndClear(ref _LastPresentableOutlineContext);
                    _LastPresentableOutlineContext = newSelection;
                    SetSelectedNode(newExpanded, new CaretArgs());
                }
                else
                    SetSelectedNode(null, new CaretArgs());
            }
        }
    }

    /// <summary>
    /// Recursive. A node flagged InlineChildren is replaced by its own flattened children, whether
    /// or not it is also HideFromGUI. Other nodes are yielded unless they are HideFromGUI. A null
    /// input yields nothing.
    /// </summary>
    static internal IEnumerable<RootedSemanticOutlineNode> FlattenNodes(IEnumerable<RootedSemanticOutlineNode> input)
    {
        if (input == null)
            yield break;

        foreach (var n in input)
            if ((n.Flags & SemanticOutlineNodeFlags.InlineChildren) != 0)
                foreach (var child in FlattenNodes(n.ChildNodes.AllNodes))
                    yield return child;
            else if ((n.Flags & SemanticOutlineNodeFlags.HideFromGUI) == 0)
                yield return n;
    }

    public PresentableSemanticOutlineNode[] ToPresentableNodes()
    {
        return FlattenNodes(_WrappedSemanticOutline?.TopLevelNodes.AllNodes).Select(WrapForGui).ToArray();
    }

    public IRowSourceView<OutlinePresenter, OutlineNodesEventArgs, Priority> RowSource => _RowSource;

    public void LoadOutline(IReconstructedSemanticOutline outline, VersionMapping mapping, int generation)
    {
        if (_ThreeWayMergeContext != null)
        {
            if (_WaitingForSemanticTree)
                return;
            _WaitingForSemanticTree = true;
        }

        // The outline and mapping are replaced before the rows are rebuilt, so the UpdateSelection
        // replay at the end maps through the new mapping.
        _WrappedSemanticOutline = WrappedSemanticOutline.Wrap(outline);
        ActionDisposable.DisposeAndClear(ref _AdjustmentMappings);
        _AdjustmentMappings = mapping?.Clone();
        SourceDescriptor = (outline as DocumentWrapper)?.Resolver;

        // Row updates are held for the whole rebuild; the listener is told through OnNodesChanged
        // at the end of the block.
        using (NodesListener?.HoldRowUpdating())
        {
            rowTable.ResetStoredStates();
            // Null unless a HighlightScope is active with a non-null node scope. Without it, each
            // flattened node is wrapped directly.
            FilterPass filterPass = _ThreeWayMergeContext?.CreateFilterPass();
            IEnumerable<RootedSemanticOutlineNode> root = FlattenNodes(_WrappedSemanticOutline?.TopLevelNodes.AllNodes);

            PresentableSemanticOutlineNode[] topLevelNodes;
            if (filterPass != null)
                topLevelNodes = filterPass.Apply(root, null);
            else
                topLevelNodes = root.Select(n => new PresentableSemanticOutlineNode(null, this, n, null)).ToArray();

            if (topLevelNodes != null && _ThreeWayMergeContext != null)
            {
                // In comparison mode, the patcher may add one extra top-level item. The resulting
                // list and the current mapping feed the new ActiveFilter.
                var newItem = SemanticOutlinePatcher.BuildOutline(_ThreeWayMergeContext.kind, this, topLevelNodes);
                if (newItem != null)
                    topLevelNodes = topLevelNodes.AppendSlow(newItem).ToArray();
                ActiveFilter = new OutlineFilter(topLevelNodes, _ThreeWayMergeContext.kind, _AdjustmentMappings, generation);
            }
            else
                ActiveFilter = null;

            // A lone top-level node is expanded automatically.
            if (topLevelNodes is { Length: 1 } && !topLevelNodes[0].IsExpanded)
                topLevelNodes[0].SetIsExpandedFromGUIThread(true, ItemState.ExpansionMode);

            // Subscribers receive the new array through the event before Nodes is updated.
            _RowSource.Raise(this, new OutlineNodesEventArgs(topLevelNodes));
            Nodes = topLevelNodes;
            UsesCustomOrdering = filterPass != null;
            NodesListener?.OnNodesChanged();
        }
        if (_LastCoordinates.Valid)
            UpdateSelection(_LastCoordinates);
        OutlineLoaded?.Invoke();
    }

    public OutlineFilter ActiveFilter
    {
        get => _ActiveFilter;
        // Pushes the filter to the row presenter only when it changes.
        private set
        {
            if (value == _ActiveFilter)
                return;
            _ActiveFilter = value;
            OnExpandStateChangedFromGUIThread();
        }
    }

    public IRowUpdateHost NodesListener
    {
        get => _NodesListener;
        // Assigning a listener replays the selection at the last caret position.
        set
        {
            _NodesListener = value;
            if (_LastCoordinates.Valid)
                UpdateSelection(_LastCoordinates);
        }
    }

    public void Dispose()
    {
        _documentManager.CaretMoved -= OnCaretMoved;
        ActionDisposable.DisposeAndClear(ref _AdjustmentMappings);
    }

    /// <summary>
    /// Moves the host caret without re-running selection, then raises CaretMoved for the
    /// presenter's own subscribers.
    /// </summary>
    public void SetCaret(SourceCoordinates coords)
    {
        using (_SuppressOutlineSelectionUpdate.EnsureNotRunningAlready())
            _documentManager.CaretPosition = coords;
        CaretMoved?.Invoke(this, EventArgs.Empty);
    }

    public RootedSemanticOutlineNode[] GetRootedNodes()
    {
        var tops = Nodes;
        if (tops == null)
            return null;

        // Returns null before any load; otherwise returns the inner nodes of the current rows,
        // leaving out those SemanticOutlinePatcher reports as synthetic roots.
        return tops.Select(n => n.InnerNode).Where(n => !SemanticOutlinePatcher.IsSyntheticRoot(n)).ToArray();
    }

    void DropThreeWayMergeContext()
    {
        // Resets both scope fields, then strips comparison highlights from any rows already shown.
        _ThreeWayMergeContext = null;
        _WaitingForSemanticTree = false;
        foreach (var n in Nodes.EnsureNotNull())
            n.StripComparisonHighlightsRecursively();
    }

    /// <summary>
    /// Uses rootOverride when given, otherwise the current rooted nodes. Clearing the waiting flag
    /// lets the next LoadOutline through.
    /// </summary>
    public IDisposable BeginScope(ChangeSet context, RootedSemanticOutlineNode[] rootOverride)
    {
        var scope = new HighlightScope(this, rootOverride ?? GetRootedNodes(), context);
        _ThreeWayMergeContext = scope;
        _WaitingForSemanticTree = false;
        return scope;
    }

    public class HighlightScope : IDisposable
    {
        readonly OutlinePresenter _owner;
        public readonly RootedSemanticOutlineNode[] nodeScope;
        public readonly ChangeSet kind;
        public HighlightScope(OutlinePresenter owner, RootedSemanticOutlineNode[] nodeScope, ChangeSet kind)
        {
            _owner = owner;
            this.nodeScope = nodeScope;
            this.kind = kind;
        }

        public void Dispose()
        {
            // Only the scope that is still current drops the context, so disposing an older scope
            // leaves a newer one in place.
            if (_owner._ThreeWayMergeContext == this)
                _owner.DropThreeWayMergeContext();
        }

        internal FilterPass CreateFilterPass()
        {
            if (nodeScope == null)
                return null;

            return new FilterPass(_owner, kind, nodeScope);
        }
    }

    /// <summary>
    /// Copies only ID and IsExpanded in each direction; assigning null passes null to the row
    /// table.
    /// </summary>
    public OutlineNodeState[] OutlineStates
    {
        get => rowTable.StoredStates.ArraySelect(s => new OutlineNodeState() { ID = s.ID, IsExpanded = s.IsExpanded });

        set => rowTable.StoredStates = value?.ArraySelect(s => new StoredExpansion() { ID = s.ID, IsExpanded = s.IsExpanded });
    }

    public bool UsesCustomOrdering { get; private set; }

    public Dravidor.GUI.Portable.AdvancedEditor.AdvancedEditorTheme Appearance { get; set; }

    /// <summary>
    /// Writes through optionsStore.Fetch() and then refreshes the collapse filter; assigning the
    /// current value does nothing.
    /// </summary>
    public bool CollapseUnchanged
    {
        get => optionsStore.Current.CollapseUnchangedItems;
        set
        {
            if (value == optionsStore.Current.CollapseUnchangedItems)
                return;
            optionsStore.Fetch().CollapseUnchangedItems = value;
            OnExpandStateChangedFromGUIThread();
        }
    }

    void OnExpandStateChangedFromGUIThread()
    {
        // ActiveFilter reaches the row presenter only while CollapseUnchanged is on; otherwise
        // null is passed.
        _rowPresenter?.SetCollapseFilter(CollapseUnchanged ? _ActiveFilter : null);
    }

    /// <summary>
    /// Invalid coordinates are returned unchanged, and so is everything while no mapping is held.
    /// </summary>
    public SourceCoordinates MapCoordinates(SourceCoordinates coords, SnapSupport.MappingMode kind = SnapSupport.MappingMode.Default)
    {
        if (!coords.Valid)
            return coords;
        if (_AdjustmentMappings != null)
            coords = ((CoordinateConverter)_AdjustmentMappings).ConvertCoordinate(coords, kind, false, false);
        return coords;
    }

    public WrappedSemanticOutline GetOutlineForGeneration(int generation)
    {
        // Returns the current outline only if its EditGeneration equals the requested one,
        // otherwise null.
        return (_WrappedSemanticOutline is { } w && w.EditGeneration == generation) ? w : null;
    }

    public RootedSemanticOutlineNode LookupNode2(VisitableNodeReference reference)
    {
        return _WrappedSemanticOutline?.LookupNode(reference);
    }

    public OutlineScope CreateScope(RootedSemanticOutlineNode node)
    {
        return WrappedSemanticOutline.MakeScope(node, _documentContext?.Path ?? default(DocumentPath));
    }

    public PresentableSemanticOutlineNode[] CopyNodes()
    {
        return Nodes.ArraySelect(n => new PresentableSemanticOutlineNode(null, this, n.InnerNode, null));
    }

    public OutlineState LastState { get; private set; }

    public event ValueChangedHandler2<OutlinePresenter, OutlineState> StateChanged;

    public void SetState(OutlineState state)
    {
        LastState = state;
        StateChanged?.Invoke(this, state);
    }

    public void RelinkNode(ref RootedSemanticOutlineNode node)
    {
        if (node == null || _WrappedSemanticOutline == null)
            return;

        // A node from a different outline object is looked up again in the current one by its
        // lookup key.
        if (!ReferenceEquals(node.OptionalOutline, _WrappedSemanticOutline))
            node = _WrappedSemanticOutline.LookupNode(node.ToLookup());
    }

    public bool IsFrozen { get; set; }

    public ICoordinateResolver SourceDescriptor { get; private set; }

    PresentableSemanticOutlineNode WrapForGui(RootedSemanticOutlineNode node)
    {
        return new PresentableSemanticOutlineNode(null, this, node, null);
    }
}
