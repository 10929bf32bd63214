using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Dravidor.GUI.Portable.Converters
{
    /// <summary>
    /// A tree of GridItem nodes shown as a flat list of rows. The filters set IsFilteredOut on
    /// every node (see NodeFlags for how a filter result spreads to the descendants), and
    /// ExpandParentsOfMatchingNodes opens the branches that lead to matching nodes.
    /// </summary>
    public class LinearTreePresenterWithEvents
    {
        public ObservableCollection<GridItem> RootItems { get; } = new ObservableCollection<GridItem>();

        public void ApplyFilterRecursivelyEx(Func<GridItem, ProgressPhase> filter, bool expandMatches)
        {
            foreach (GridItem node in RootItems)
                NodeFlags.EvaluateSubtree(node, filter, expandMatches);
        }

        /// <summary>
        /// A node stays visible only when it passes both filters.
        /// </summary>
        public void ApplyFilterRecursivelyEx(Func<GridItem, ProgressPhase> first, Func<GridItem, ProgressPhase> second)
        {
            foreach (GridItem node in RootItems)
                NodeFlags.EvaluateAndPair(node, first, second);
        }

        public void ApplyFilterRecursivelyEx(Func<GridItem, ProgressPhase> first, Func<GridItem, ProgressPhase> second, Func<GridItem, ProgressPhase> third)
        {
            foreach (GridItem node in RootItems)
                NodeFlags.EvaluateAndTriple(node, first, second, third);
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
