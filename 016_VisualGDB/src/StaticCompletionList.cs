using System.Collections.Generic;

/// <summary>
/// A completion list whose entries are fixed when it is made, in the order given.
/// </summary>
public class StaticCompletionList : ISuggestionSource
{
	readonly ILimitBase[] _Items;

	public StaticCompletionList(IEnumerable<ILimitBase> items)
	{
		_Items = new List<ILimitBase>(items).ToArray();
	}

	public ILimitBase[] GetItems() => _Items;
}
