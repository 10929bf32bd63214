using System.Collections.Generic;

/// <summary>
/// Item of a tree shown in a grid: a label, child items, and the expanded and filtered-out flags
/// the grid uses to decide which rows it shows.
/// </summary>
public class GridItem : IChangeNotifier2
{
	public GridItem(string text)
	{
		Text = text;
	}

	public string Text { get; set; }

	public List<GridItem> Children { get; } = new List<GridItem>();

	public bool IsExpanded { get; set; } = true;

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
}
