using System;
using System.Linq;

/// <summary>
/// The entries of one completion list as CompletionSearcher ranks them, with what it needs to know
/// about each: its priority (the engine's completions carry one; other entries have 0) and its
/// kind bits, which a search can filter on.
/// </summary>
public class CompletionList
{
	/// <summary>
	/// The kind of the list as a whole, used for the entries that have no kind of their own.
	/// </summary>
	public class Category
	{
		public readonly uint Kind;

		public Category(uint kind)
		{
			Kind = kind;
		}
	}

	public readonly ILimitBase[] Blocks;

	/// <summary>
	/// The highest priority of any entry (0 for an empty list).
	/// </summary>
	public readonly int MaximumPriority;

	/// <summary>
	/// Names with leading underscores stay hidden until as many underscores are typed (the result
	/// set's FilterUnderscored).
	/// </summary>
	public bool ComputeMinimallyMatchingExpression;

	/// <summary>
	/// Spaces in the typed text are ignored when matching (for entries such as "unsigned int").
	/// </summary>
	public bool ExcludeSpacesFromStringMatching;

	public Category DefaultCategory;

	public CompletionList(ILimitBase[] blocks)
	{
		Blocks = blocks ?? new ILimitBase[0];
		MaximumPriority = Blocks.Length == 0 ? 0 : Blocks.Max(b => GetPriority(b));
	}

	/// <summary>
	/// The entries that the source hands out (none for a null source).
	/// </summary>
	public CompletionList(ISuggestionSource source)
		: this(source?.GetItems())
	{
		if (source is CompletionResultSet resultSet)
			ComputeMinimallyMatchingExpression = resultSet.FilterUnderscored;
	}

	static int GetPriority(ILimitBase block)
	{
		if (block is CompletionResultSet.CompletionItem item)
			return Math.Max(0, item.Info.Priority);
		return 0;
	}

	public int GetPriority(int index) => GetPriority(Blocks[index]);

	/// <summary>
	/// The kind bit of the entry, which a search's FlagMask selects: for the engine's completions the
	/// bit numbered by their entity kind (kinds 0-31), else 0 (the list's DefaultCategory then
	/// stands for it).
	/// </summary>
	public uint GetKind(int index)
	{
		if (Blocks[index] is CompletionResultSet.CompletionItem item && (int)item.Info.Kind >= 0 && (int)item.Info.Kind < 32)
			return 1u << (int)item.Info.Kind;
		return 0;
	}
}
