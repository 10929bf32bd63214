/*
 * Holds a tree node's children in two forms: a reported list that producers on any thread fill
 * through Children2 and that enumeration reads, and a pending batch that is copied into the
 * displayed Children only when the context runs Execute. Each Add, AddRange or Clear snapshots its
 * input, updates the reported list under the context's Tag lock and the pending batch under its
 * Owner lock, then calls _Context.Bind so the context can run Execute now or later. Expansion
 * requests take the same route: IsExpanded2 records the wish and Execute copies it into
 * IsExpanded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

public abstract class DeferredChildrenBase<TCommonBase> : TreeNodeBase3<TCommonBase>, IBaseOperation<TCommonBase> where TCommonBase : class, ITreeItem
{
    private readonly IContextHolder<TCommonBase> _Context;
    private UpdateMode _PendingMode;
    private List<TCommonBase> _PendingChildren;
    /// <summary>
    /// Enumeration reads this copy under _Context.Tag. It reflects every report at once, while the
    /// displayed Children lag behind until Execute runs.
    /// </summary>
    private List<TCommonBase> _ReportedChildren;
    private readonly ChildrenCollection _Children;
    /// <summary>
    /// Kept as an int (1 or 0) so IsExpanded2 can swap it with Interlocked.Exchange.
    /// </summary>
    private int _ExpandRequested;
    private bool _HaveResult;

    protected DeferredChildrenBase(IContextHolder<TCommonBase> context, bool expanded, string persistentID = null)
        : base(persistentID)
    {
        _Context = context;
        IsExpanded = expanded;
        _ExpandRequested = IsExpanded ? 1 : 0;
        _Children = new ChildrenCollection(this);
    }

    public ChildrenCollection Children2 => _Children;

    public bool IsExpanded2
    {
        get => _ExpandRequested != 0;
        set
        {
            int newValue = value ? 1 : 0;
            // Exchange returns the old value, so Bind is requested only when the value actually
            // flips. Setting the same value twice schedules nothing.
            if (Interlocked.Exchange(ref _ExpandRequested, newValue) != newValue)
                _Context.Bind(this);
        }
    }

    public override void SetIsExpandedFromGUIThread(bool expanded, ItemState state)
    {
        base.SetIsExpandedFromGUIThread(expanded, state);
        // Stored directly without Bind because the base call has already applied the state. This
        // keeps the next Execute, which copies IsExpanded2 into IsExpanded, from reverting it.
        _ExpandRequested = expanded ? 1 : 0;
    }

    private void ReportChildren(IEnumerable<TCommonBase> children, UpdateMode mode)
    {
        var tmp = children.ToList();
        lock (_Context.Tag)
        {
            if (_ReportedChildren == null)
                _ReportedChildren = new List<TCommonBase>();

            if (mode != UpdateMode.Append)
                _ReportedChildren.Clear();
            _ReportedChildren.AddRange(tmp);
        }

        lock (_Context.Owner)
        {
            // An Append joins a batch that Execute has not consumed yet and keeps that batch's
            // mode, so Clear followed by AddRange still clears first. A Replace, or any report
            // made while nothing is pending, starts a new batch with its own mode.
            if (_PendingChildren != null && mode == UpdateMode.Append)
            {
                _PendingChildren.AddRange(tmp);
            }
            else
            {
                _PendingChildren = tmp;
                _PendingMode = mode;
            }

            // A Replace with no items means the node has no children. An Append of nothing leaves
            // the flag as it was.
            if (mode == UpdateMode.Replace && tmp.Count == 0)
                _HaveResult = false;
            else if (tmp.Count > 0)
                _HaveResult = true;
        }

        _Context.Bind(this);
    }

    protected void NotifyChanged() => _Context.Bind(this);

    protected sealed override void LoadInitialChildren(IObservableList<TCommonBase> children)
    {
        base.LoadInitialChildren(children);
    }

    /// <summary>
    /// Reads and clears _PendingChildren without a lock of its own. ReportChildren writes it under
    /// _Context.Owner, and TreeUpdateScheduler's Bind and FlushPending hold that lock around this
    /// call.
    /// </summary>
    void IBaseOperation<TCommonBase>.Execute()
    {
        IsExpanded = IsExpanded2;
        if (_PendingChildren == null)
            return;

        if (_PendingMode == UpdateMode.Replace)
            Children.Clear();
        Children.AddRange(_PendingChildren);
        _PendingChildren = null;
    }

    protected sealed override bool IsFilterMatch() => false;

    public class ChildrenCollection : IEnumerable<TCommonBase>
    {
        DeferredChildrenBase<TCommonBase> _Owner;

        public ChildrenCollection(DeferredChildrenBase<TCommonBase> owner)
        {
            _Owner = owner;
        }

        public IEnumerator<TCommonBase> GetEnumerator()
        {
            // Enumerates a copy taken under the Tag lock, so a report on another thread can't
            // change the sequence mid-iteration. Before any report, the sequence is empty.
            lock (_Owner._Context.Tag)
                return ((IEnumerable<TCommonBase>)(_Owner._ReportedChildren?.ToArray() ?? new TCommonBase[0])).GetEnumerator();
        }

        public override string ToString()
        {
            return string.Format("[{0} nodes]", _Owner._ReportedChildren?.Count);
        }

        public void Add(TCommonBase node)
        {
            _Owner.ReportChildren(new[] { node }, UpdateMode.Append);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Clear()
        {
            _Owner.ReportChildren(new TCommonBase[0], UpdateMode.Replace);
        }

        public void AddRange(IEnumerable<TCommonBase> contents)
        {
            _Owner.ReportChildren(contents, UpdateMode.Append);
        }

        /// <summary>
        /// True until a non-empty report arrives, and again after Clear, even while the displayed
        /// Children still hold older items.
        /// </summary>
        public bool IsEmpty => !_Owner._HaveResult;
    }
}
