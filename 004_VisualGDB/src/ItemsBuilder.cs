using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A background task as its progress window shows it: the title and the stages, in the order they
/// run.
/// </summary>
public class ItemsBuilder
{
	public readonly string Title;
	public readonly ProgressItem[] Items;

	ItemsBuilder(string title, ProgressItem[] items)
	{
		Title = title;
		Items = items;
	}

	public static ItemsBuilder Create(string title, IEnumerable<ProgressItem> items)
	{
		return new ItemsBuilder(title, items.ToArray());
	}
}
