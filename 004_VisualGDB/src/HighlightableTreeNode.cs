/*
 * A tree node that carries a highlight kind of an enum type and takes part in text filtering.
 * Highlighting marks each case-insensitive occurrence of the owning session's label within the
 * node's name. A filter pass refreshes those highlight blocks and reports whether the name
 * contains the filter text.
 */
using MeldeTia.Text;
using MeldeTia.Trees.Presentable;
using System;
using System.Collections.Generic;

public class HighlightableTreeNode<TCommonBase, THighlightEnum> : TreeNodeBase3<TCommonBase>, ITextFilterable, ITreeItem, IChangeNotifier2, IPresentableTreeNodeWithHighlightBlocks where TCommonBase : class, ITreeItem where THighlightEnum : Enum
{
	readonly THighlightEnum _nodeType;

	public IObservableList<TCommonBase> ChildNodes => Children;

	public HighlightableTreeNode(THighlightEnum type, string name = null) : base(name) => _nodeType = type;

	public virtual ColoredTextBlockCollection HighlightBlocks
	{
		get
		{
			var t = ContextLabel;
			// With no label there is nothing to mark, so null is returned instead of an empty
			// collection.
			if (string.IsNullOrEmpty(t))
				return null;

			return ColoredTextBlockCollection.HighlightAll(Name, t, StringComparison.OrdinalIgnoreCase, _nodeType);
		}
	}


	public virtual FilterResult ApplyTextFilter(string filter)
	{
		// The highlight change is raised before the match test, so it fires on every filter pass,
		// whether or not the name matches; a null Name never matches.
		OnPropertyChanged("HighlightBlocks");
		if (Name != null && Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
			return new FilterResult(ProgressPhase.Start, MatchReason.DescendantNodesMatched);

		return FilterResult.Create(ProgressPhase.Build);
	}

	public IEnumerable<TCommonBase> EnumerateSelfAndDescendants(bool reserved)
	{
		var self = this as TCommonBase;
		if (self != null)
			yield return self;

		foreach (var child in ChildNodes)
		{
			// Children of other types are yielded but not descended into; highlightable children
			// are yielded by the recursive call, which yields its own node first.
			if (!(child is HighlightableTreeNode<TCommonBase, THighlightEnum>))
				yield return child;
			var node = child as HighlightableTreeNode<TCommonBase, THighlightEnum>;
			if (node == null)
				continue;
			foreach (var n in node.EnumerateSelfAndDescendants(false))
				yield return n;
		}
	}
}
