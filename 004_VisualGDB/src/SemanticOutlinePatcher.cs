/*
 * Maps each edit in a ChangeSet onto the outline nodes whose source ranges contain it, once with
 * new-version coordinates and once with old-version ones. BuildOutline flattens the existing node
 * tree into ranges sorted by start, then feeds each patch from EnumeratePatches through a
 * forward-only RangeSweeper. The sweeper yields the innermost node that contains each position,
 * and each patch is cut at node boundaries. Every piece is attached to its owning node, and pieces
 * with no owner are gathered under a synthetic root node.
 */
using Dravidor;
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.SymbolIndexes;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Controls;

    /// <summary>
    /// Event payload that holds the node array it was given as is.
    /// </summary>
    public class OutlineNodesEventArgs : EventArgs
    {
        public readonly PresentableSemanticOutlineNode[] Nodes;
        public OutlineNodesEventArgs(PresentableSemanticOutlineNode[] nodes)
        {
            Nodes = nodes;
        }
    }
    static class SemanticOutlinePatcher
    {
        /// <summary>
        /// Turns a ChangeSet into patch ranges on one side of the diff: removed=true uses
        /// old-version coordinates and false uses new ones. Whole-line changes become ranges from
        /// column 0 of the start line to column 0 of the end line, and hunks inside a change group
        /// become single-line column ranges.
        /// </summary>
        private static IEnumerable<NodePatch> EnumeratePatches(ChangeSet version, bool removed)
        {
            foreach (var item in version.Changes)
            {
                if (item is ChangeSet.LineChange lineChange)
                {
                    var span = lineChange.Lines;
                    int startLine = removed ? span.OldStart : span.NewStart;
                    int endLine = removed ? span.OldEnd : span.NewEnd;
                    yield return new NodePatch(new SourceRange(new SourceCoordinates(startLine, 0), new SourceCoordinates(endLine, 0)), lineChange);
                }
                else if (item is ChangeSet.ChangeGroup group)
                {
                    foreach (var hunk in group.Hunks)
                    {
                        // Whitespace-only hunks produce no patch at all, so they are never
                        // attached anywhere.
                        if (hunk.IsWhitespaceOnly(out ChangeSet.ChangeInfo info))
                            continue;

                        var span = hunk.Columns;
                        if (removed)
                            yield return new NodePatch(SourceRange.MakeSingleLine(group.OldLine, span.OldStart, span.OldEnd), hunk);
                        else
                            yield return new NodePatch(SourceRange.MakeSingleLine(group.NewLine, span.NewStart, span.NewEnd), hunk);
                    }
                }
            }
        }

        /// <summary>
        /// Root whose inner node is an UnattributedChangesNode, which is the only thing
        /// IsSyntheticRoot checks for.
        /// </summary>
        public static RootedSemanticOutlineNode CreateRoot()
        {
            return new RootedSemanticOutlineNode(null, new UnattributedChangesNode(), null, 0);
        }

        internal static bool IsSyntheticRoot(RootedSemanticOutlineNode node)
        {
            return node.InnerNode is UnattributedChangesNode;
        }

        /// <summary>
        /// Returns a synthetic root that holds the patches no existing node contains, or null when
        /// every patch piece was attached to a node. The nodes themselves receive their patches as
        /// a side effect.
        /// </summary>
        public static PresentableSemanticOutlineNode BuildOutline(ChangeSet version, OutlinePresenter metrics, IEnumerable<PresentableSemanticOutlineNode> nodes)
        {
            // Clears patches attached earlier, so the two passes below only add this call's
            // pieces.
            foreach (var node in nodes)
                node.ResetAttachedPatchesRecursively();

            
            // The new-version pass runs against InnerNode ranges and the removed pass against
            // PreviousVersionNode ranges, each with its own sort and sweeper.
            Build(version, nodes, false, out var newPatches);
            Build(version, nodes, true, out var remPatches);

            PresentableSemanticOutlineNode result = null;
            if (newPatches != null || remPatches != null)
            {
                result = new PresentableSemanticOutlineNode(null, metrics, CreateRoot(), null) { PreviousVersionNode = CreateRoot() };

                // EnsureNotNull covers the pass that found no unattributed piece and left its list
                // null.
                foreach (var p in newPatches.EnsureNotNull())
                    result.AttachPatch(p, false);
                foreach (var p in remPatches.EnsureNotNull())
                    result.AttachPatch(p, true);
            }
            return result;
        }

        /// <summary>
        /// Leaves patches null unless at least one piece falls outside every node.
        /// </summary>
        private static void Build(ChangeSet version, IEnumerable<PresentableSemanticOutlineNode> existingNodes, bool removed, out List<NodePatch> patches)
        {
            List<NodeRange> items = new();
            EnumerateNodes(existingNodes, items, removed);

            patches = null;

            // Sorting by start, then by end, places an outer node before an inner node that starts
            // at the same point, so the inner one ends up innermost in the sweeper's queue.
            items = items.OrderBy(x => x.Range.InclusiveStart, SourceCoordinates.Comparer).ThenBy(x => x.Range.ExclusiveEnd, SourceCoordinates.Comparer).ToList();
            var lut = new RangeSweeper(items);
            foreach (var patch in EnumeratePatches(version, removed))
            {
                var current = patch.Range.InclusiveStart;
                do
                {
                    var cn = lut.FindOwner(current).Node;
                    var next = lut.ClampToNextBoundary(patch.Range.ExclusiveEnd);
                    var patchRange = new SourceRange(current, next);

                    var tg = version.GetText(patchRange, removed);
                    // A default NodeRange has a null Node, which means no node contains this
                    // position.
                    if (cn == null)
                        (patches ??= new()).Add(patch.Slice(patchRange, tg));
                    else
                        cn.AttachPatch(patch.Slice(patchRange, tg), removed);
                    current = next;
                } while (current < patch.Range.ExclusiveEnd);
            }
        }

        /// <summary>
        /// Flattens the tree depth-first, putting each parent before its children.
        /// </summary>
        private static void EnumerateNodes(IEnumerable<PresentableSemanticOutlineNode> nodes, List<NodeRange> items, bool removed)
        {
            foreach (var n in nodes.EnsureNotNull())
            {
                SourceRange range;
                // The removed pass reads the previous version's node (old-version lines) and the
                // other pass reads InnerNode. Nodes without a valid range are left out, but their
                // children are still walked.
                if (removed)
                    range = n.PreviousVersionNode?.EntireRange ?? SourceRange.Invalid;
                else
                    range = n.InnerNode.EntireRange;

                if (range.IsValid)
                    items.Add(new(n, range));

                EnumerateNodes(n.ChildrenIfCanRecurse, items, removed);
            }
        }

        public struct NodeRange
        {
            public SourceRange Range;
            public PresentableSemanticOutlineNode Node;
            public NodeRange(PresentableSemanticOutlineNode node, SourceRange range)
            {
                Node = node;
                Range = range;
            }

            public override string ToString()
            {
                return Node.ToString();
            }
        }

        /// <summary>
        /// Sweeps the sorted ranges forward only: CurrentItem never moves back, so queries must
        /// come with non-decreasing positions.
        /// </summary>
        class RangeSweeper
        {
            int CurrentItem = 0;
            List<NodeRange> Items = new();
            /// <summary>
            /// Indexes of the ranges that contain the last queried point, ordered by decreasing
            /// ExclusiveEnd, so the last entry is the innermost node.
            /// </summary>
            List<int> QueuedNodes = new();

            public RangeSweeper(List<NodeRange> items)
            {
                this.Items = items;
            }

            public NodeRange FindOwner(SourceCoordinates current)
            {
                // Because the ends shrink toward the tail, the ranges that have ended are always
                // at the tail and can be cut off there in one step.
                int pos = QueuedNodes.Count;
                while (pos > 0 && Items[QueuedNodes[pos - 1]].Range.ExclusiveEnd <= current)
                    pos--;

                if (pos < QueuedNodes.Count)
                    QueuedNodes.RemoveRange(pos, QueuedNodes.Count - pos);

                while (CurrentItem < Items.Count)
                {
                    if (Items[CurrentItem].Range.ExclusiveEnd <= current)
                    {
                        //All nodes that end before the current point can be safely removed
                        QueuedNodes.Remove(CurrentItem);
                    }
                    else if (Items[CurrentItem].Range.InclusiveStart > current)
                    {
                        //The node is not applicable yet
                        break;
                    }
                    else
                    {
                        //The node is within the current limit and should be added.
                        //The nodes are stored ordered by ExclusiveEnd to ensure we match the innermost node.
                        int pos2 = QueuedNodes.Count;
                        // Walks back past every queued range that ends earlier than the new one; a
                        // range with an equal end stays ahead, so the later-sorted node wins the
                        // tie.
                        while (pos2 > 0 && (Items[QueuedNodes[pos2 - 1]].Range.ExclusiveEnd < Items[CurrentItem].Range.ExclusiveEnd))
                            pos2--;
                        QueuedNodes.Insert(pos2, CurrentItem);
                    }
                    CurrentItem++;
                }

                // Returns default, whose Node is null, when no range contains the point.
                if (QueuedNodes.Count > 0)
                    return Items[QueuedNodes.Last()];
                return default;
            }

            /// <summary>
            /// Returns the next vslue for the Exclusive End, limited by the end of the node or the current item
            /// </summary>
            public SourceCoordinates ClampToNextBoundary(SourceCoordinates next)
            {
                if (QueuedNodes.Count > 0)
                {
                    var current = Items[QueuedNodes.Last()];
                    // Stops at the end of the innermost owner, so no piece runs past the node it
                    // is attached to.
                    if (current.Range.ExclusiveEnd < next)
                        next = current.Range.ExclusiveEnd;
                }

                // Stops where the next unprocessed range begins, so the next FindOwner call can
                // pick up that node as the new owner.
                if (CurrentItem < Items.Count && Items[CurrentItem].Range.InclusiveStart < next)
                    next = Items[CurrentItem].Range.InclusiveStart;

                return next;
            }
        }
        /// <summary>
        /// A synthetic root node that is used as a root of the newly synthesized tree
        /// </summary>
        class UnattributedChangesNode : ISemanticOutlineNode
        {
            public Enum Icon { get; }
            public SemanticOutlineNodeFlags Flags => SemanticOutlineNodeFlags.None;
            /// <summary>
            /// An invalid range keeps this node out of EnumerateNodes, so the sweeper never treats
            /// it as an owner.
            /// </summary>
            public SourceRange EntireRange => SourceRange.Invalid;
            public SourceCoordinates PrimaryLocation => SourceCoordinates.Invalid;
            private const string UnsafeCategory = "(uncaterogized edits)";

            public ISemanticOutlineNode[] ChildNodes { get; } = new ISemanticOutlineNode[0];

            public OptionItemBase CreateScopeEditor() => null;

            public ISemanticOutlineNode Parent { get; }

            const string Caption = "<changes outside any nodes>";
            public string DisplayName => UnsafeCategory;
            public LocalVisitableNodeName Name => new LocalVisitableNodeName(null, UnsafeCategory, VisitableNameFlags.None, null);

            public NodeQuote BuildQuote(QuoteContext presentation)
            {
                // Exporting is refused, since this node has no source location to quote.
                throw new NotSupportedException("Attempting to export a synthetic outline node");
            }

            public bool ComputeIndexableName(ref IndexableName name)
            {
                return false;
            }

            public IndexableNameSubtype FilterableKind => IndexableNameSubtype.None;

            public override string ToString()
            {
                return DisplayName;
            }
        }
    };
