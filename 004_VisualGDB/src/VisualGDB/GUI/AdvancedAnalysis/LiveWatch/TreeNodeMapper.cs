using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDBExtensibility.LiveWatch;

namespace VisualGDB.GUI.AdvancedAnalysis.LiveWatch
{
    /// <summary>
    /// Puts the rows of a live watch tree level in line with the nodes that it shows now.
    /// </summary>
    public static class TreeNodeMapper
    {
        /// <summary>
        /// Leaves the items holding one row a node, in the nodes' order: the row of a node that was
        /// there stays the same object (with its children and expansion), a new node gets a row
        /// made by createAdapter, and the rows of nodes that are gone are dropped.
        /// </summary>
        public static void ApplyTransformation<TItem, TAdapter>(ILiveWatchNode[] nodes, IList<TItem> items, Func<ILiveWatchNode, TAdapter> createAdapter) where TAdapter : LiveWatchNodeAdapter, TItem
        {
            var rows = new Dictionary<ILiveWatchNode, TItem>();
            foreach (var row in items.OfType<TAdapter>())
                rows[row.Node] = row;
            var result = nodes.Select(n => rows.TryGetValue(n, out var row) ? row : createAdapter(n)).ToArray();
            items.Clear();
            foreach (var row in result)
                items.Add(row);
        }
    }
}
