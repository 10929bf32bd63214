using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Model of a presentable tree: the root nodes, the selection, and the session the nodes report
/// their changes to. Changes made inside a SuspendRefresh scope are applied once the outermost
/// scope ends.
/// </summary>
public class NodeStore<TCommonBase> : IWatchSession2, ITreeStore where TCommonBase : class, ITreeItem
{
	readonly NodeChildrenList<TCommonBase> _nodes;
	TCommonBase[] _selectedNodes = new TCommonBase[0];
	int _suspendCount;
	bool _refreshPending;

	public NodeStore()
	{
		_nodes = new NodeChildrenList<TCommonBase>(this);
	}

	public IObservableList<TCommonBase> Nodes => _nodes;

	public event EventHandler<SelectionChangedArgs<TCommonBase, SelectionInfo>> SelectionChanged;

	public TCommonBase SelectedNode
	{
		get => _selectedNodes.FirstOrDefault();
		set => SetSelectedNode(value, null);
	}

	public TCommonBase[] SelectedNodes
	{
		get => _selectedNodes;
		set => SetSelectedNodes(value, null);
	}

	public void SetSelectedNode(TCommonBase node, SelectionInfo initiator)
	{
		SetSelectedNodes(node == null ? new TCommonBase[0] : new[] { node }, initiator);
	}

	public void SetSelectedNodes(TCommonBase[] nodes, SelectionInfo initiator)
	{
		nodes = nodes ?? new TCommonBase[0];
		var previous = SelectedNode;
		bool same = nodes.Length == _selectedNodes.Length && nodes.Zip(_selectedNodes, (a, b) => ReferenceEquals(a, b)).All(x => x);
		if (same)
			return;

		_selectedNodes = nodes;
		SelectionChanged?.Invoke(this, new SelectionChangedArgs<TCommonBase, SelectionInfo>(SelectedNode, initiator, previous));
	}

	/// <summary>
	/// Text that the nodes highlight in their labels (the filter text of derived stores).
	/// </summary>
	public virtual string Caption => null;

	/// <summary>
	/// Defers refreshing the tree until the returned scope (and every enclosing one) is disposed.
	/// With forceRefresh the tree is refreshed at the end even if no node reported a change.
	/// </summary>
	public IDisposable SuspendRefresh(bool forceRefresh = false)
	{
		_suspendCount++;
		if (forceRefresh)
			_refreshPending = true;
		return new ActionDisposable(() =>
		{
			if (--_suspendCount == 0 && _refreshPending)
				ApplyFiltering(true);
		});
	}

	/// <summary>
	/// Runs the filters again; while a SuspendRefresh scope is open, only marks the tree for it.
	/// With force unset, the run happens only if a change was reported since the last one.
	/// </summary>
	public void ApplyFiltering(bool force)
	{
		if (!force && !_refreshPending)
			return;

		if (_suspendCount > 0)
		{
			_refreshPending = true;
			return;
		}

		_refreshPending = false;
		ApplyFilters();
		Refreshed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Raised after each refresh, for the view that shows the nodes as rows.
	/// </summary>
	public event EventHandler Refreshed;

	IEnumerable<ITreeItem> ITreeStore.RootItems => _nodes;

	/// <summary>
	/// Brings the nodes' depths up to date; derived stores apply their filters after calling it.
	/// </summary>
	protected virtual void ApplyFilters()
	{
		UpdateDepths(Nodes, 0);
	}

	static void UpdateDepths(IEnumerable<ITreeItem> nodes, int depth)
	{
		foreach (var n in nodes ?? Enumerable.Empty<ITreeItem>())
		{
			n.Depth = depth;
			UpdateDepths(n.GetChildren(false), depth + 1);
		}
	}

	void IWatchSession2.Register(NodeChangedEventArgs args)
	{
		_refreshPending = true;
		ApplyFiltering(false);
	}

	IDisposable IWatchSession2.Begin(bool suspend) => SuspendRefresh(suspend);

	StateSnapshot IWatchSession2.GetEntry(int index)
	{
		return new StateSnapshot { Depth = index, Label = Caption };
	}

	string IWatchSession2.EntryName => Caption;
}
