using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Editor.Suggestions;

/// <summary>
/// A completion list that hands out its entries sorted by their text, ignoring case; with
/// PreserveOrder set they stay in the order given.
/// </summary>
public class AutoSortedSuggestionList : ISuggestionSource
{
	readonly ILimitBase[] _Items;
	ILimitBase[] _Sorted;

	public bool PreserveOrder { get; set; }

	public AutoSortedSuggestionList(IEnumerable<ILimitBase> items)
	{
		_Items = items.ToArray();
	}

	/// <summary>
	/// One plain entry per label, all with the same icon.
	/// </summary>
	public AutoSortedSuggestionList(IEnumerable<string> labels, Enum icon)
		: this(labels.Select(l => (ILimitBase)new CompletionItemBase(l, icon)))
	{
	}

	public ILimitBase[] GetItems()
	{
		if (PreserveOrder)
			return _Items;
		return _Sorted ?? (_Sorted = _Items.OrderBy(i => i.Text, StringComparer.InvariantCultureIgnoreCase).ToArray());
	}
}
