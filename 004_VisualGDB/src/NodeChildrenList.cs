/*
 * A child collection for a tree node that keeps ownership in step with membership. Each node put
 * into the list is bound to the list's session via SetOwner, and each node taken out is unbound
 * with SetOwner(null). Each mutation then registers a ChildrenChanged argument with the session
 * and raises Changed. UpdateContext rebinds all members when the owning node moves to another
 * session.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal class NodeChildrenList<TCommonBase> : IObservableList<TCommonBase>, IList<TCommonBase> where TCommonBase : class, ITreeItem
{
	public event ArgsEventHandler<IObservableList<TCommonBase>, NodeChangedEventArgs> Changed;
	IWatchSession2 _context;
	List<TCommonBase> _nodes = new List<TCommonBase>();
	public NodeChildrenList(IWatchSession2 context)
	{
		_context = context;
	}

	public void Sort(Comparison<TCommonBase> comparison)
	{
		// A null comparison falls back to a case-insensitive ordinal comparison of Name.
		if (comparison == null)
			comparison = (r, l) => StringComparer.OrdinalIgnoreCase.Compare(r.Name, l.Name);
		_nodes.Sort(comparison);
		OnThreadSafeDataChanged(new NodeChangedEventArgs.ChildrenChangedEventArgs());
	}

	TCommonBase BindToOwner(TCommonBase node)
	{
		node.SetOwner(_context);
		return node;
	}
	void OnThreadSafeDataChanged(NodeChangedEventArgs e)
	{
		// The session is told before the Changed subscribers; with no session, only the event
		// fires.
		_context?.Register(e);
		Changed?.Invoke(this, e);
	}

	public TCommonBase this[int index]
	{
		get => _nodes[index];
		set
		{
			if (value == null)
				throw new ArgumentNullException(nameof(value));
			// The old occupant is unbound before the new value takes its slot.
			_nodes[index]?.SetOwner(null);
			_nodes[index] = BindToOwner(value);
			OnThreadSafeDataChanged(new NodeChangedEventArgs.ChildrenChangedEventArgs());
		}
	}

	public int Count => _nodes.Count;

	public bool IsReadOnly => false;

	public void Add(TCommonBase node)
	{
		// Null is ignored silently here, while the indexer throws on it.
		if (node == null)
			return;
		_nodes.Add(BindToOwner(node));
		OnThreadSafeDataChanged(new NodeChangedEventArgs.ChildrenChangedEventArgs());
	}

	public void AddRange<Ty>(IEnumerable<Ty> nodes) where Ty : TCommonBase
	{
		if (nodes == null)
			return;
		foreach (var node in nodes)
			_nodes.Add(BindToOwner(node));
		// One event covers the whole batch, and it is raised even when the sequence was empty.
		OnThreadSafeDataChanged(new NodeChangedEventArgs.ChildrenChangedEventArgs());
	}

	public void InsertRange<Ty>(int index, IEnumerable<Ty> nodes) where Ty : TCommonBase
	{
		if (nodes == null)
			return;
		// Materializing once keeps the source from being enumerated twice, and it gives
		// List.InsertRange an array of the list's own element type.
		var actual = nodes.ToArray();
		var nodesAsObjects = new TCommonBase[actual.Length];
		for (int i = 0; i < actual.Length; i++)
			nodesAsObjects[i] = actual[i];
		foreach (var node in actual)
			BindToOwner(node);
		_nodes.InsertRange(index, nodesAsObjects);
		OnThreadSafeDataChanged(new NodeChangedEventArgs.ChildrenChangedEventArgs());
	}

	public void Clear()
	{
		foreach (var n in _nodes)
			n.SetOwner(null);
		_nodes.Clear();
		OnThreadSafeDataChanged(new NodeChangedEventArgs.ChildrenChangedEventArgs());
	}

	public bool Contains(TCommonBase item)
	{
		return _nodes.Contains(item);
	}

	public void CopyTo(TCommonBase[] array, int arrayIndex)
	{
		_nodes.CopyTo(array, arrayIndex);
	}

	public IEnumerator<TCommonBase> GetEnumerator()
	{
		return _nodes.GetEnumerator();
	}

	public int IndexOf(TCommonBase item)
	{
		return _nodes.IndexOf(item);
	}

	public void Insert(int index, TCommonBase item)
	{
		// int.MaxValue means "append": with 3 children it becomes index 3.
		if (index == int.MaxValue)
			index = _nodes.Count;
		_nodes.Insert(index, BindToOwner(item));
		OnThreadSafeDataChanged(new NodeChangedEventArgs.ChildrenChangedEventArgs());
	}

	public bool Remove(TCommonBase item)
	{
		// When the item was not a member, nothing is unbound and no event is raised.
		if (!_nodes.Remove(item))
			return false;

		item.SetOwner(null);
		OnThreadSafeDataChanged(new NodeChangedEventArgs.ChildrenChangedEventArgs());
		return true;
	}

	public void RemoveAt(int index)
	{
		// The node is read before removal so that it can still be unbound afterwards.
		var n = _nodes[index];
		_nodes.RemoveAt(index);
		n.SetOwner(null);
		OnThreadSafeDataChanged(new NodeChangedEventArgs.ChildrenChangedEventArgs());
	}

	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
	{
		return _nodes.GetEnumerator();
	}

	internal void UpdateContext(IWatchSession2 context)
	{
		// Rebinding raises no ChildrenChanged event, because membership is unchanged.
		if (ReferenceEquals(_context, context))
			return;
		_context = context;
		foreach (var n in _nodes)
			BindToOwner(n);
	}
}
