/*
 * Defines tree nodes for symbol search results and a filter describing what to search.
 * SearchResultNode wraps a SourceDocument and highlights filter matches in its name. On a
 * user-driven expansion it calls its ExpansionHandler and marks the first expansion as
 * initializing. RefineFilterNode is a fixed placeholder row. SearchFilter constrains a search by a
 * source node, a single name, or a copied set of names.
 */
using MeldeTia.Text;
using ZalmeZa.SymbolIndexes;
using System;
using System.Collections.Generic;

public class SearchResultNode : TreeNodeBase
{
	public readonly SourceDocument Source;
	IStateApplier _ExpansionHandler;
	bool _IsLoaded;
	ColoredTextBlockCollection _HighlightBlocks;

	public SearchResultNode(SourceDocument source, string filter = null) : base(source.StackFrame)
	{
		Source = source;
		// The node starts collapsed. Passing ExpansionMode as the context means the override below
		// does not call the handler.
		SetIsExpandedFromGUIThread(false, ItemState.ExpansionMode);
		if (!string.IsNullOrEmpty(filter))
			_HighlightBlocks = ColoredTextBlockCollection.HighlightAll(Name, filter, StringComparison.CurrentCultureIgnoreCase, CacheScope.SearchResultHighlight, null, null);
	}

	public override ColoredTextBlockCollection HighlightBlocks { get { return _HighlightBlocks ?? base.HighlightBlocks; } }

	public IStateApplier ExpansionHandler
	{
		get { return _ExpansionHandler; }
		set { _ExpansionHandler = value; }
	}

	public override void SetIsExpandedFromGUIThread(bool isExpanded, ItemState context)
	{
		base.SetIsExpandedFromGUIThread(isExpanded, context);
		if (context == ItemState.UserAction)
		{
			// initializing is true only on the first user expansion. For example, expand,
			// collapse, expand gives true, false, false.
			var initializing = isExpanded && !_IsLoaded;
			_IsLoaded |= initializing;
			ExpansionHandler?.Apply(this, isExpanded, initializing);
		}
	}
	public override bool IsSourceEnabled { get { return Source.IsCurrentFrame; } }
}

public class RefineFilterNode : TreeNodeBase
{
	static IndexableName MakeName(string text)
	{
		var result = default(IndexableName);
		result.Initialize(text, IndexableNameSubtype.None, null);
		return result;
	}

	public RefineFilterNode() : base(MakeName("(refine filter for more results)")) { }
}

public class SearchFilter
{
	public readonly SearchResultNode SourceNode;
	public readonly string Name;
	public readonly HashSet<string> Names;
	IndexableName _Symbol;

	public IndexableName Symbol
	{
		get
		{
			return _Symbol;
		}
		set { _Symbol = value; }
	}

	/// <summary>
	/// Only SourceNode and Name are checked, so a filter built from a name set also reports true
	/// here.
	/// </summary>
	public bool IsUnconstrained { get { return SourceNode == null && Name == null; } }
	public int MaxResults = int.MaxValue;

	public SearchFilter(SearchResultNode sourceNode)
	{
		SourceNode = sourceNode;
	}

	public SearchFilter(string name)
	{
		Name = name;
	}

	public SearchFilter(HashSet<string> names)
	{
		// The set is copied, so later changes to the caller's set do not affect the filter.
		Names = new HashSet<string>(names);
	}
}

public static class SearchExtensions
{
	public static int FindIndex<TIndex>(this IIndexedSeries<TIndex> series, TIndex index, ToggleState3 state, bool exact)
	{
		bool found;
		// The found flag from Locate is discarded and only its returned position is passed on.
		return series.Locate(index, state, exact, out found);
	}
}
