using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Dravidor.GUI.Portable.Converters
{
    /// <summary>
    /// A tree of GridItem nodes shown as a flat list of rows. The filters set IsFilteredOut on
    /// every node (see NodeFlags for how a filter result spreads to the descendants), and
    /// ExpandParentsOfMatchingNodes opens the branches that lead to matching nodes. Enumerating
    /// the presenter gives the rows: the nodes that are not filtered out and whose parents are
    /// all expanded, parents before their children. A list bound to it is told to reread the rows
    /// when the root items change or a filter was applied (once at the end of a batch).
    /// </summary>
    public class LinearTreePresenterWithEvents : IEnumerable<GridItem>, INotifyCollectionChanged
    {
        public ObservableCollection<GridItem> RootItems { get; } = new ObservableCollection<GridItem>();

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        int _BatchDepth;
        bool _ChangedInBatch;

        /// <summary>
        /// Holds the node selected in the tree; null for a tree without an owner.
        /// </summary>
        public IProjectReportController Host { get; }

        public LinearTreePresenterWithEvents()
        {
            RootItems.CollectionChanged += (s, e) => OnRowsChanged();
        }

        public LinearTreePresenterWithEvents(IProjectReportController host) : this()
        {
            Host = host;
        }

        /// <summary>
        /// Until the result is disposed, changes of the rows are collected and reported once at
        /// the end (scopes nest; the outermost one reports). No flags are defined yet: pass 0.
        /// </summary>
        public IDisposable EnterBatchScope(int flags)
        {
            _BatchDepth++;
            return new ActionDisposable(() =>
            {
                if (--_BatchDepth == 0 && _ChangedInBatch)
                {
                    _ChangedInBatch = false;
                    CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                }
            });
        }

        void OnRowsChanged()
        {
            if (_BatchDepth > 0)
                _ChangedInBatch = true;
            else
                CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public IEnumerator<GridItem> GetEnumerator()
        {
            var pending = new Stack<GridItem>();
            for (int i = RootItems.Count - 1; i >= 0; i--)
                pending.Push(RootItems[i]);

            while (pending.Count > 0)
            {
                GridItem node = pending.Pop();
                if (node.IsFilteredOut)
                    continue;
                yield return node;
                if (node.IsExpanded)
                    for (int i = node.Children.Count - 1; i >= 0; i--)
                        pending.Push(node.Children[i]);
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void ApplyFilterRecursivelyEx(Func<GridItem, ProgressPhase> filter, bool expandMatches)
        {
            foreach (GridItem node in RootItems)
                NodeFlags.EvaluateSubtree(node, filter, expandMatches);
            OnRowsChanged();
        }

        /// <summary>
        /// A node stays visible only when it passes both filters.
        /// </summary>
        public void ApplyFilterRecursivelyEx(Func<GridItem, ProgressPhase> first, Func<GridItem, ProgressPhase> second)
        {
            foreach (GridItem node in RootItems)
                NodeFlags.EvaluateAndPair(node, first, second);
            OnRowsChanged();
        }

        public void ApplyFilterRecursivelyEx(Func<GridItem, ProgressPhase> first, Func<GridItem, ProgressPhase> second, Func<GridItem, ProgressPhase> third)
        {
            foreach (GridItem node in RootItems)
                NodeFlags.EvaluateAndTriple(node, first, second, third);
            OnRowsChanged();
        }

        /// <summary>
        /// Filters the tree by each node's visibility: a Hidden node is hidden with its subtree, a
        /// Visible (or Match, or Neutral) one stays (its children are evaluated in turn), any other
        /// state shows the node only when a descendant is visible; expandMatches expands the nodes
        /// shown for a descendant.
        /// </summary>
        public void ApplyVisibility(Func<GridItem, OutlineItem.VisibilityState> visibility, bool expandMatches)
        {
            ApplyFilterRecursivelyEx(ToFilter(visibility), expandMatches);
        }

        /// <summary>
        /// A node stays visible only when all three visibility rules let it (see the overload above).
        /// </summary>
        public void ApplyVisibility(Func<GridItem, OutlineItem.VisibilityState> first, Func<GridItem, OutlineItem.VisibilityState> second, Func<GridItem, OutlineItem.VisibilityState> third)
        {
            ApplyFilterRecursivelyEx(ToFilter(first), ToFilter(second), ToFilter(third));
        }

        static Func<GridItem, ProgressPhase> ToFilter(Func<GridItem, OutlineItem.VisibilityState> visibility)
        {
            return item =>
            {
                switch (visibility(item))
                {
                    case OutlineItem.VisibilityState.Hidden:
                        return ProgressPhase.Connect;
                    case OutlineItem.VisibilityState.Visible:
                    case OutlineItem.VisibilityState.Match:
                    case OutlineItem.VisibilityState.Neutral:
                        return ProgressPhase.Finish;
                    default:
                        return ProgressPhase.Build;
                }
            };
        }

        /// <summary>
        /// True when the filters left no node of the tree visible.
        /// </summary>
        public bool HasNoVisibleNodes()
        {
            foreach (GridItem node in GetAllNodesRecursively())
                if (!node.IsFilteredOut)
                    return false;
            return true;
        }

        /// <summary>
        /// Every node, parents before their children.
        /// </summary>
        public IEnumerable<GridItem> GetAllNodesRecursively()
        {
            var pending = new Stack<GridItem>();
            for (int i = RootItems.Count - 1; i >= 0; i--)
                pending.Push(RootItems[i]);

            while (pending.Count > 0)
            {
                GridItem node = pending.Pop();
                yield return node;
                for (int i = node.Children.Count - 1; i >= 0; i--)
                    pending.Push(node.Children[i]);
            }
        }

        /// <summary>
        /// Expands every collapsed node that has a matching node below it. Disposing the result
        /// collapses those nodes again and then disposes previousExpansion, so one object undoes
        /// all the expansions made since the first call.
        /// </summary>
        public IDisposable ExpandParentsOfMatchingNodes(Func<GridItem, bool> predicate, IDisposable previousExpansion)
        {
            var expandedNodes = new List<GridItem>();
            foreach (GridItem node in RootItems)
                ExpandParentsOfMatchingNodes(node, predicate, expandedNodes);

            return new ActionDisposable(() =>
            {
                foreach (GridItem node in expandedNodes)
                    node.IsExpanded = false;
                previousExpansion?.Dispose();
            });
        }

        /// <summary>
        /// Returns true when the node or one of its descendants matches.
        /// </summary>
        static bool ExpandParentsOfMatchingNodes(GridItem node, Func<GridItem, bool> predicate, List<GridItem> expandedNodes)
        {
            bool matchBelow = false;
            foreach (GridItem child in node.Children)
                matchBelow |= ExpandParentsOfMatchingNodes(child, predicate, expandedNodes);

            if (matchBelow && !node.IsExpanded)
            {
                node.IsExpanded = true;
                expandedNodes.Add(node);
            }

            return matchBelow || predicate(node);
        }
    }
}
