/*
 * Helpers for an outline tree of presentable nodes. CollapseMatchingRuns replaces each run of
 * consecutive nodes that pass a selector with one node built by a combiner the caller supplies.
 * ResolveSelection maps a source position to outline nodes. It climbs from a starting node to an
 * ancestor whose range contains the position, then descends through the children using
 * FindContainingNode. If it stops at a node that still has children, it picks a nearby sibling as
 * a secondary node with a Top or Bottom highlight, which BuildSelectionInfo turns into a
 * SelectionInfo.
 */
using MeldeTia.Tools;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Parsing.SemanticOutline.Patcher;
using System;
using System.Collections.Generic;
using System.Linq;

public static class NodeRunCollapser
{
	public delegate TNode RunCombiner<TNode>(TNode[] subNodes) where TNode : class, ISemanticOutlineNode;
	/// <summary>
	/// Example: with s as the selected nodes, [A, s1, s2, B, s3] becomes [A, combine(s1, s2), B,
	/// combine(s3)], and the other nodes keep their order.
	/// </summary>
	public static TNode[] CollapseMatchingRuns<TNode>(TNode[] input, Func<TNode, bool> nodeSelector, RunCombiner<TNode> onEditCreated) where TNode : class, ISemanticOutlineNode
	{
		// When nothing matches, the input array itself is returned.
		if (!input.Any(nodeSelector))
			return input;

		var output = new List<TNode>();

		// int.MaxValue means that no run is open; every real index is smaller, so the comparisons
		// below also test whether a run is open.
		int startOfCurrentRun = int.MaxValue;

		for (int i = 0; i < input.Length; i++)
		{
			if (nodeSelector(input[i]))
			{
				if (startOfCurrentRun == int.MaxValue)
					startOfCurrentRun = i;
			}
			else
			{
				// A run is open only if it started before i, and it covers the indexes from
				// startOfCurrentRun to i - 1.
				if (startOfCurrentRun < i)
				{
					var subNodes = input.Slice(startOfCurrentRun, i - startOfCurrentRun);
					var edit = onEditCreated(subNodes);
					output.Add(edit);
				}
				output.Add(input[i]);
				startOfCurrentRun = int.MaxValue;
			}
		}
		// Closes a run that reaches the end of the input, since no later non-matching node ends it
		// inside the loop.
		if (startOfCurrentRun < input.Length)
		{
			var subNodes = input.Slice(startOfCurrentRun, input.Length - startOfCurrentRun);
			var edit = onEditCreated(subNodes);
			output.Add(edit);
		}

		return output.ToArray();
	}

}

public static class SelectionResolver
{
	public struct SelectionResult
	{
		public PresentableSemanticOutlineNode PrimaryNode, SecondaryNode;
		/// <summary>
		/// When there is a secondary node, there is no necessary parent and the secondary node
		/// becomes the anchor; otherwise the primary node fills both roles.
		/// </summary>
		private PresentableSemanticOutlineNode UnnecessaryParent => SecondaryNode ?? PrimaryNode;
		private PresentableSemanticOutlineNode NecessaryParent => SecondaryNode != null ? null : PrimaryNode;
		public SemanticTreeNodeHighlight Highlight;
		public SelectionInfo BuildSelectionInfo()
		{
			// This is the nearest node in the primary node's parent chain that has the
			// CanAutoSelectFromRange flag. It is reported as EnclosingNode only when it differs
			// from the target.
			var topParent = PrimaryNode?.WalkParentChain(true).OfType<PresentableSemanticOutlineNode>().FirstOrDefault(o => (o.InnerNode.Flags & SemanticOutlineNodeFlags.CanAutoSelectFromRange) != 0);
			return new SelectionInfo(NecessaryParent, UnnecessaryParent) { SecondaryNode = SecondaryNode, Highlight = Highlight, Scope = PrimaryNode, EnclosingNode = topParent != NecessaryParent ? topParent : null };
		}
	}

	public struct SelectionInfo
	{
		public readonly PresentableSemanticOutlineNode Target;
		public readonly PresentableSemanticOutlineNode Anchor;
		public PresentableSemanticOutlineNode EnclosingNode;
		public PresentableSemanticOutlineNode SecondaryNode;
		public SemanticTreeNodeHighlight Highlight;
		public PresentableSemanticOutlineNode Scope;

		public SelectionInfo(PresentableSemanticOutlineNode target, PresentableSemanticOutlineNode anchor = null)
		{
			Target = target;
			// Anchor falls back to the target when no anchor is given.
			Anchor = anchor ?? target;
			Scope = null;
			EnclosingNode = SecondaryNode = null;
			Highlight = SemanticTreeNodeHighlight.None;
		}
	}

	/// <summary>
	/// Descends from the nearest ancestor of parent that contains position. It stops at a leaf, or
	/// at the deepest node with no child containing position.
	/// </summary>
	public static SelectionResult ResolveSelection(SourceCoordinates position, PresentableSemanticOutlineNode parent, IEnumerable<PresentableSemanticOutlineNode> rootNodes)
	{
		// Replaces parent with the first node in its chain whose range contains position, or with
		// null, in which case the search starts from rootNodes.
		parent = parent?.WalkParentChain(true)?.OfType<PresentableSemanticOutlineNode>()?.FirstOrDefault(o => o.InnerNode.EntireRange.Contains(position));
		PresentableSemanticOutlineNode node, closestMatchInStatementContext, closestMatchInOverlappedContext;
		for (; ; )
		{
			// The out arguments are reversed against their parameter names: the node ending before
			// position lands in closestMatchInOverlappedContext, and the node starting after it
			// lands in closestMatchInStatementContext. Each pass overwrites both values.
			node = SelectionResolver.FindContainingNode(parent?.ChildrenIfCanRecurse ?? rootNodes, position, out closestMatchInOverlappedContext, out closestMatchInStatementContext);
			if (node == null)
			{
				node = parent;
				break;
			}
			else if (node.ChildrenIfCanRecurse.IsNullOrEmpty())
				break;
			else
				parent = node;
		}
		var result = new SelectionResult { PrimaryNode = node };
		// Secondary nodes are chosen only when the descent stopped without reaching a leaf,
		// meaning the position falls between children.
		if (node == null || node.ChildrenIfCanRecurse?.Count > 0)
		{
			if (closestMatchInStatementContext != null)
			{
				result.SecondaryNode = closestMatchInStatementContext;
				result.Highlight = SemanticTreeNodeHighlight.Top;
			}
			else if (closestMatchInOverlappedContext != null)
			{
				// Follows last children down to the deepest trailing node under the preceding
				// sibling, so the Bottom highlight marks the end of that subtree.
				while (closestMatchInOverlappedContext != null && closestMatchInOverlappedContext.ChildrenIfCanRecurse?.Count > 0)
					closestMatchInOverlappedContext = closestMatchInOverlappedContext.ChildNodes?.Last();
				result.SecondaryNode = closestMatchInOverlappedContext;
				result.Highlight = SemanticTreeNodeHighlight.Bottom;
			}
		}
		return result;
	}

	static PresentableSemanticOutlineNode FindContainingNode(IEnumerable<PresentableSemanticOutlineNode> where, SourceCoordinates position, out PresentableSemanticOutlineNode closestParentScope, out PresentableSemanticOutlineNode closestChildScope)
	{
		PresentableSemanticOutlineNode containingNode = null;
		PresentableSemanticOutlineNode closestMatchInOverlappedContext = null;
		closestParentScope = closestChildScope = null;
		// A null collection is treated as empty.
		foreach (var node in (where ?? (new PresentableSemanticOutlineNode[0])).OfType<PresentableSemanticOutlineNode>())
		{
			var node_range = node.InnerNode.EntireRange;
			if (node_range.Contains(position))
			{
				containingNode = node;
				break;
			}

			if (position.Line >= node_range.InclusiveStart.Line && position.Line <= node_range.ExclusiveEnd.Line)
				closestMatchInOverlappedContext = node;
			// These scope values reflect only the nodes enumerated before a containing node,
			// because the loop breaks as soon as one is found.
			if (node_range.ExclusiveEnd < position)
				closestParentScope = node;
			else if (node_range.InclusiveStart > position && closestChildScope == null)
				closestChildScope = node;

		}
		// A node matched only by line overlap is dropped if it has child nodes.
		if (closestMatchInOverlappedContext?.ChildNodes?.Count > 0)
			closestMatchInOverlappedContext = null;
		return containingNode ?? closestMatchInOverlappedContext;
	}
}
