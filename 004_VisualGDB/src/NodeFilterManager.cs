/*
 * Runs client-side filtering over a node store. Adding, removing or changing a filter re-runs
 * ApplyFilters, which walks the tree with every active filter. The walk sets FilterMatched to mean
 * "hidden" and gathers the expandable nodes to track into a new expansion scope, which replaces
 * the previous one. Background-filtering collections are asked to start before the walk and are
 * stopped after it. Once no filter is active, flags left by an earlier pass are cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

public class NodeFilterManager<TCommonBase> : NodeStore<TCommonBase> where TCommonBase : class, ITreeItem
{
	readonly NodeFilter<TCommonBase> _textFilteringCollection;
	public NodeFilterManager(bool addStatusNodeFilter = true) : base()
	{
		// Without the built-in text filter, Root stays null, and so does Caption.
		if (addStatusNodeFilter)
			AddFilter(_textFilteringCollection = new NodeFilter<TCommonBase>());
	}

	public NodeFilter<TCommonBase> Root => _textFilteringCollection;

	public ExpansionManagerBase FilterSource { get; set; }

	public override string Caption => Root?.FilterText;

	List<IFilterable<TCommonBase>> _filters = new List<IFilterable<TCommonBase>>();
	public void AddFilter(IFilterable<TCommonBase> filter)
	{
		_filters.Add(filter);
		filter.FilterChanged += OnFilterChanged;
		ApplyFiltering(true);
	}
	public void RemoveFilter(IFilterable<TCommonBase> filter)
	{
		if (_filters.Remove(filter))
		{
			filter.FilterChanged -= OnFilterChanged;
			ApplyFiltering(true);
		}
	}


	void OnFilterChanged(object sender, EventArgs e) => ApplyFiltering(true);

	IExpansionScope _latestLoadedSubtree;

	protected override void ApplyFilters()
	{
		try
		{
			_filteringInProgress++;
			base.ApplyFilters();

			// Filters with ShowAllNodes set take no part in this pass.
			var filters = _filters.Where(f => !f.ShowAllNodes).ToArray();
			foreach (var f in filters)
				(f as IBackgroundFilteringCollection)?.AddBackgroundFilteringRequest();


			IExpansionScope filterSubTree = null;
			if (filters.Length > 0)
			{
				filterSubTree = FilterSource?.CreateScope("filters");
				foreach (var n in Nodes)
					ApplyClientSideFilters(n, filters, filterSubTree, SelectedNode);

				// This flag tells a later pass with no active filters that it must clear the
				// hidden flags.
				_lastNodesHadFilteringResults = true;
			}
			else
			{
				if (_lastNodesHadFilteringResults)
				{
					ResetFilteredSubtree(Nodes);
					_lastNodesHadFilteringResults = false;

					if (FilterSource != null)
					{
						// Each expandable ancestor of the selected node is tracked in a scope
						// created on first use; if there is no ancestor, no scope is made.
						for (var p = (SelectedNode as ExpandableNode)?.ParentExpandableNode; p != null; p = p.ParentExpandableNode)
							(filterSubTree ?? (filterSubTree = FilterSource?.CreateScope("filters")))?.TrackNode(p);
					}

				}
			}
			// The previous scope is disposed before it is replaced, possibly by null.
			ActionDisposable.DisposeAndClear(ref _latestLoadedSubtree);
			_latestLoadedSubtree = filterSubTree;

			foreach (var f in filters)
				(f as IBackgroundFilteringCollection)?.StopBackgroundFiltering();
		}
		finally
		{
			// The finally block keeps the counter balanced even if a filter throws.
			_filteringInProgress--;
		}
	}

	private static void ResetFilteredSubtree<Ty>(IEnumerable<Ty> nodes) where Ty : class, ITreeItem
	{
		if (nodes == null)
			return;
		foreach (var n in nodes)
		{
			n.FilterMatched = false;
			// GetChildren(false) returns null for nodes whose children were never loaded, so only
			// loaded parts are reset.
			ResetFilteredSubtree(n.GetChildren(false));
		}

	}

	static FilterResult ApplyClientSideFilters(TCommonBase node, IFilterable<TCommonBase>[] filters, IExpansionScope subTree, TCommonBase selectedNode, Nullable<bool>[] parentIncludingStates = null, bool parentUnconditionallyExpanded = false)
	{
		// Copying the inherited states lets a decision settled at this node flow down to its
		// descendants without reaching its siblings or its parent.
		var states = new Nullable<bool>[filters.Length];
		if (parentIncludingStates == null)
			parentIncludingStates = new Nullable<bool>[filters.Length];
		else
		{
			var clone = new Nullable<bool>[parentIncludingStates.Length];
			for (int i = 0; i < parentIncludingStates.Length; i++)
				clone[i] = parentIncludingStates[i];

			parentIncludingStates = clone;
		}
		var numMatched = 0;
		var numOnlyChildNodes = 0;
		bool hasDescendantMatchesInExpandableNodes = false;
		for (int i = 0; i < filters.Length; i++)
		{
			var res = filters[i].ApplyFilterToNode(node);
			// A state already settled by an ancestor wins; otherwise the filter's phase is
			// resolved, and through the ref argument this can also settle the state for
			// descendants.
			states[i] = parentIncludingStates[i] ?? NodeFlags.ResolveResult(ref parentIncludingStates[i], res.Phase);
			if ((res.Layers & MatchReason.NodesMatched) != 0)
				numMatched++;
			if ((res.Layers & MatchReason.DescendantNodesMatched) != 0)
				numOnlyChildNodes++;
			if ((res.Layers & MatchReason.ExpandableDescendantNodesMatched) != 0)
				hasDescendantMatchesInExpandableNodes = true;
		}

		// When every filter matched the node itself, its children are visited only if already
		// loaded, instead of being forced to load.
		if (numMatched == filters.Length)
			parentUnconditionallyExpanded = true;

		FilterResult rv = FilterResult.None;

		foreach (var n in node.GetChildren(!parentUnconditionallyExpanded).EnsureNotNull())
			rv |= ApplyClientSideFilters((TCommonBase)n, filters, subTree, selectedNode, parentIncludingStates, parentUnconditionallyExpanded);

		var anyDescendantMatch = (rv & FilterResult.Matched) != 0;
		// A node is included when no state is false and every undecided state is covered by a
		// matching descendant: states [true, null] include it only if some descendant matched.
		var finallyIncluded = states.All(x => x ?? anyDescendantMatch);
		node.FilterMatched = !finallyIncluded;

		if(finallyIncluded && (rv & FilterResult.Expand) != 0)
		{
			// Included nodes with an expansion request from below are tracked, unless a filter
			// reported that the match lies in expandable descendants.
			if (subTree != null && node is ExpandableNode eNode && !hasDescendantMatchesInExpandableNodes)
				subTree.TrackNode(eNode);
		}

		if (finallyIncluded)
			rv |= FilterResult.Matched;

		// Expand and Matched reach all ancestors through the OR over children; the selected node
		// always requests expansion.
		if (numOnlyChildNodes > 0)
			rv |= FilterResult.Expand;

		if (node == selectedNode)
			rv |= FilterResult.Expand | FilterResult.Root;

		return rv;
	}

	[Flags]
	enum FilterResult
	{
		None = 0,
		Matched = 1,
		Expand = 2,
		Root = 4,
	}

	int _filteringInProgress;
	bool _lastNodesHadFilteringResults;

	public void RefreshView() => ApplyFiltering(true);
}
