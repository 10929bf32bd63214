using System.Collections.Generic;
using System.Collections.ObjectModel;

/// <summary>
/// Item of a tree shown in a grid: a label, child items, and the expanded and filtered-out flags
/// the grid uses to decide which rows it shows.
/// </summary>
public class GridItem : IChangeNotifier2
{
	public GridItem(string text)
	{
		Text = text;
		Children = new ChildCollection(this);
	}

	public string Text { get; set; }

	/// <summary>
	/// The child items; adding an item makes this item its parent, removing it clears that.
	/// </summary>
	public Collection<GridItem> Children { get; }

	/// <summary>
	/// The item whose Children hold this one; null for a root item.
	/// </summary>
	public GridItem Parent { get; private set; }

	class ChildCollection : Collection<GridItem>
	{
		readonly GridItem _Owner;

		public ChildCollection(GridItem owner)
		{
			_Owner = owner;
		}

		protected override void InsertItem(int index, GridItem item)
		{
			base.InsertItem(index, item);
			if (item != null)
				item.Parent = _Owner;
		}

		protected override void SetItem(int index, GridItem item)
		{
			var old = this[index];
			base.SetItem(index, item);
			if (old != null && old.Parent == _Owner)
				old.Parent = null;
			if (item != null)
				item.Parent = _Owner;
		}

		protected override void RemoveItem(int index)
		{
			var old = this[index];
			base.RemoveItem(index);
			if (old != null && old.Parent == _Owner)
				old.Parent = null;
		}

		protected override void ClearItems()
		{
			foreach (var item in this)
				if (item != null && item.Parent == _Owner)
					item.Parent = null;
			base.ClearItems();
		}
	}

	public bool IsExpanded { get; set; } = true;

	public bool IsCollapsed() => !IsExpanded;

	/// <summary>
	/// Collapses or expands the item; a change of the state calls OnCollapsedOrExpanded.
	/// </summary>
	public void SetCollapsed(bool collapsed)
	{
		if (IsExpanded != collapsed)
			return;
		IsExpanded = !collapsed;
		OnCollapsedOrExpanded(collapsed);
	}

	/// <summary>
	/// Called after SetCollapsed changed the state (the Code Explorer outline's nodes remember it
	/// per file).
	/// </summary>
	protected virtual void OnCollapsedOrExpanded(bool isCollapsed)
	{
	}

	/// <summary>
	/// Set while a filter hides the item.
	/// </summary>
	public bool IsFilteredOut { get; set; }

	/// <summary>
	/// The grid that shows the item.
	/// </summary>
	public IItemGrid Context { get; set; }

	public virtual StateSnapshot GetSnapshot(CellKind kind)
	{
		return new StateSnapshot { Session = this, Label = Text };
	}

	public override string ToString() => Text;

	/// <summary>
	/// The label as the Code Explorer filters match it (its name, and the text searched).
	/// </summary>
	public string Name => Text;

	public string SearchText => Text;
}
