/*
 * A base tree node that holds a name, an expansion flag, a hidden-by-filter flag and a lazily
 * created children list tied to a watch session. A move to another session through SetOwner
 * spreads down the loaded subtree via the children list. Real expansion changes are registered
 * with the session.
 */
using System.Collections.Generic;
using System.Linq;

public class TreeNodeBase3<TCommonBase> : ObservableBase, ITreeNode<TCommonBase>, ITreeItem, IChangeNotifier2 where TCommonBase : class, ITreeItem
{
	string _name;
	public virtual string Name
	{
		get => _name;
		set
		{
			if (_name != value)
			{
				_name = value;
				OnPropertyChanged(nameof(Name));
			}
		}
	}
	public virtual bool IsExpanded
	{
		get => _isExpanded;
		// Protected sets are recorded as ItemState.ExpansionMode changes.
		protected set => SetIsExpandedFromGUIThread(value, ItemState.ExpansionMode);
	}

	public virtual void SetIsExpandedFromGUIThread(bool value, ItemState modificationType)
	{
		if(_isExpanded != value)
		{
			_isExpanded = value;
			OnPropertyChanged(nameof(IsExpanded));
			_context?.Register(new NodeChangedEventArgs.ExpandedChangedEventArgs());
		}
	}
	public bool IsLeafNode => false;

	int ITreeItem.Depth { get => _depth; set => _depth = value; }

	NodeChildrenList<TCommonBase> _treeNodeCollection;
	IWatchSession2 _context;
	bool _isExpanded = true;

	public TreeNodeBase3(string name = null)
	{
		_name = name;
	}

	protected IObservableList<TCommonBase> Children
	{
		get
		{
			if (_treeNodeCollection == null)
			{
				_treeNodeCollection = new NodeChildrenList<TCommonBase>(_context);
				// Initial children load inside the session's Begin(false) scope, which is disposed
				// right after; with no session, loading runs without a scope.
				using (_context?.Begin(false))
					LoadInitialChildren(_treeNodeCollection);
			}
			return _treeNodeCollection;
		}
	}
	IItemGrid IChangeNotifier2.Context => _context;
	protected virtual void LoadInitialChildren(IObservableList<TCommonBase> target) { }

	/// <summary>
	/// This stays false until the list has been created, even if loading would add children.
	/// </summary>
	public virtual bool HasChildren => _treeNodeCollection != null && _treeNodeCollection.Any();

	int _depth;
	bool _isFilteredOut;

	protected virtual bool IsFilterMatch() => _isFilteredOut;

	bool ITreeItem.FilterMatched
	{
		get => IsFilterMatch();
		set => _isFilteredOut = value;
	}

	internal void ChangeContext(IWatchSession2 context)
	{
		if (ReferenceEquals(context, _context))
			return;

		// Moving to another session clears the hidden flag left by earlier filtering.
		_isFilteredOut = false;
		_context = context;

		_treeNodeCollection?.UpdateContext(context);
	}

	protected virtual string ContextLabel => _context?.EntryName;

	public override string ToString() => _name;

	void ITreeItem.SetOwner(IWatchSession2 context)
	{
		ChangeContext(context);
	}

	ITreeItem[] ITreeItem.GetChildren(bool forceLoadingChildren)
	{
		// Passing false never triggers loading; otherwise the result is an array snapshot of the
		// children.
		if (_treeNodeCollection == null && !forceLoadingChildren)
			return null;

		return Children.ToArray();
	}

	StateSnapshot IChangeNotifier2.GetSnapshot(CellKind kind)
	{
		return _context?.GetEntry(_depth) ?? default(StateSnapshot);
	}

	/// <summary>
	/// The result is null until the children list has been created.
	/// </summary>
	protected IEnumerable<TCommonBase> EnumerateChildren() => _treeNodeCollection;
}
