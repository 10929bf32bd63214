/*
 * Tree nodes with a tri-state check box, rename editing and an unsaved flag, plus a filter that
 * tests nodes against typed text. Setting VisibleCheckState pushes the value down to every
 * checkable descendant and then recomputes each ancestor from its children, with null meaning the
 * children disagree. Any check change or rename sets IsUnsaved. Renaming is a two-step edit:
 * StartRenaming copies Name into RenameLabel, and ApplyRenaming writes it back. NodeFilter raises
 * FilterChanged whenever its text changes and matches plain nodes by case-insensitive substring.
 */
using System;
using MeldeTia.Trees.Presentable;

public abstract class CheckableTreeNode<TCommonBase, THighlightEnum> : HighlightableTreeNode<TCommonBase, THighlightEnum>, IEditableTreeNode, ITreeItem, IChangeNotifier2 where TCommonBase : class, ITreeItem where THighlightEnum : Enum
{
    private readonly object _Icon;
    private readonly EditCapabilities _EditingCapabilities;

    public CheckableTreeNode(THighlightEnum highlightType, string name = null, TCommonBase parent = null) : base(highlightType, name)
    {
        Parent = parent;
    }

    public TCommonBase Parent { get; protected set; }

    public override string Name
    {
        get => base.Name;
        set
        {
            base.Name = value;
            // IsUnsaved is set directly here, so its change event fires on every rename, even when
            // the node is already unsaved.
            IsUnsaved = true;
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(HighlightBlocks));
        }
    }
    
    private string _RenameLabel;
    public string RenameLabel
    {
        get => _RenameLabel;
        set
        {
            _RenameLabel = value;
            OnPropertyChanged("RenameLabel");
        }
    }
    
    private bool _IsRenaming;
    public bool IsRenaming
    {
        get => _IsRenaming;
        private set
        {
            _IsRenaming = value;
            OnPropertyChanged("IsRenaming");
        }
    }

    private bool _IsUnsaved;
    public bool IsUnsaved
    {
        get => _IsUnsaved;
        private set
        {
            _IsUnsaved = value;
            OnPropertyChanged("IsUnsaved");
        }
    }

    protected virtual void MarkUnsaved()
    {
        // The early return makes the IsUnsaved event fire only on the first change from saved to
        // unsaved.
        if (IsUnsaved)
            return;

        IsUnsaved = true;
    }

    public virtual object Icon => _Icon;

    public virtual EditCapabilities EditingCapabilities => _EditingCapabilities;
    

    private bool? _VisibleCheckState;
    public bool? VisibleCheckState
    {
        get => _VisibleCheckState;
        set
        {
            SetVisibleCheckState(value, true);
        }
    }

    protected virtual void SetVisibleCheckState(bool? newValue, bool isDirectChange)
    {
        // The equality check ends the recursion once a node already holds the value.
        if (_VisibleCheckState == newValue)
            return;

        _VisibleCheckState = newValue;
        OnPropertyChanged(nameof(VisibleCheckState));
        // Descendants get isDirectChange false, so only the node set through the property reports
        // a direct change. Each descendant also marks itself unsaved.
        foreach (var child in ChildNodes)
        {
            if (child is CheckableTreeNode<TCommonBase, THighlightEnum> editableChild)
                editableChild.SetVisibleCheckState(newValue,false);
        }

        // Each child's update recomputes this node from its children. While the loop above runs,
        // this node can briefly become null and raise its event, until the last child makes them
        // agree again.
        if (Parent is CheckableTreeNode<TCommonBase, THighlightEnum> editableParent)
            editableParent.UpdateCheckStateFromChildren();

        MarkUnsaved();
        OnVisibleCheckStateChanged(newValue, isDirectChange);
    }

    protected virtual void UpdateCheckStateFromChildren()
    {
        // A node with no children keeps whatever state it was given.
        if (ChildNodes.Count == 0)
            return;

        var newValue = ComputeChildrenCheckState();
        // The upward walk stops at the first ancestor whose computed value does not change.
        if(_VisibleCheckState != newValue)
        {
            _VisibleCheckState = newValue;
            OnPropertyChanged(nameof(VisibleCheckState));
            if( Parent is CheckableTreeNode<TCommonBase, THighlightEnum> editableParent)
                editableParent.UpdateCheckStateFromChildren();
        }
    }

    /// <summary>
    /// The result is the first checkable child's value if every checkable child shares it, and null
    /// otherwise or when there are no checkable children. For example, true, true, false gives
    /// null.
    /// </summary>
    protected virtual bool? ComputeChildrenCheckState()
    {
        bool isFirstValue = true;
        bool? value = null;
        foreach (var child in ChildNodes)
        {
            if (child is CheckableTreeNode<TCommonBase, THighlightEnum> editableChild)
            {
                if (isFirstValue)
                {
                    value = editableChild.VisibleCheckState;
                    isFirstValue = false;
                }
                else
                {
                    if (value != editableChild.VisibleCheckState)
                    {
                        value = null;
                        break;
                    }
                }
            }
        }

        return value;
    }
    
    protected virtual bool? ComputeCheckState()
    {
        return ComputeChildrenCheckState();
    }

    /// <summary>
    /// The refresh runs bottom-up, so each node computes from children that are already refreshed.
    /// It neither marks the node unsaved nor calls OnVisibleCheckStateChanged. Without an override
    /// of ComputeCheckState, a node with no checkable children ends up null.
    /// </summary>
    public virtual void RefreshCheckState()
    {
        foreach (var child in ChildNodes)
        {
            if (child is CheckableTreeNode<TCommonBase, THighlightEnum> editableChild)
                editableChild.RefreshCheckState();
        }

        var newState = ComputeCheckState();
        if (_VisibleCheckState != newState)
        {
            _VisibleCheckState = newState;
            OnPropertyChanged(nameof(VisibleCheckState));
        }
    }

    protected virtual void OnVisibleCheckStateChanged(bool? newState, bool isDirectChange)
    {
    }

    public virtual void DropInto(IEditableTreeNode other)
    {
    }

    public void UpdateRenamingState(RenameAction action)
    {
        switch (action)
        {
            case RenameAction.StartRenaming:
                // The edit box starts from the current name.
                RenameLabel = Name;
                IsRenaming = true;
                break;
            case RenameAction.CancelRenaming:
                IsRenaming = false;
                break;
            case RenameAction.ApplyRenaming:
                // The name is written back only if a rename is in progress, and the Name setter
                // then marks the node unsaved.
                if(IsRenaming)
                    Name = RenameLabel;
                IsRenaming = false;
                break;
            default:
                break;
        }
    }

    public abstract void DetachFromParent();
}

public class NodeFilter<TCommonBase> : ObservableBase, IFilterable<TCommonBase> where TCommonBase : class, ITreeItem
{
    private EventHandler _FilterChanged;
    public event EventHandler FilterChanged
    {
        add => _FilterChanged += value;
        remove => _FilterChanged -= value;
    }

    /// <summary>
    /// The type-ahead search that the user runs over the filtered tree (null when none runs); the
    /// views end it when their contents are rebuilt.
    /// </summary>
    public object CurrentInteractiveAction { get; set; }

    private string _Text;
    public string FilterText
    {
        get => _Text;
        set
        {
            // The event is raised only on a real change, so setting the same text again does not
            // trigger a refilter.
            if (_Text != value)
            {
                _Text = value;
                // The event carries nameof(FilterText), so bindings to FilterText are notified.
                OnPropertyChanged(nameof(FilterText));
                _FilterChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public bool ShowAllNodes => string.IsNullOrEmpty(FilterText);

    public FilterResult ApplyFilterToNode(TCommonBase node)
    {
        // An empty or null filter gives every node the same Start result without looking at it.
        if (string.IsNullOrEmpty(FilterText))
            return FilterResult.Create(ProgressPhase.Start);

        // Nodes implementing ITextFilterable decide their own result from the text.
        if (node is ITextFilterable aggregationContainer)
            return aggregationContainer.ApplyTextFilter(FilterText);

        // A null Name is treated as empty, so it never matches a non-empty filter. For example,
        // the filter "gdb" matches the name "VisualGDB".
        if ((node.Name ?? "").IndexOf(FilterText, StringComparison.OrdinalIgnoreCase) >= 0)
            return new FilterResult(ProgressPhase.Start, MatchReason.DescendantNodesMatched);
        return FilterResult.Create(ProgressPhase.Build);
    }
}
