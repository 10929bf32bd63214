using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZalmeZa.ExtensibilityLinkage.Editors;

/// <summary>
/// The completions that the engine found at one position (ProjectCodeSense.GetCompletions), with
/// what a later tooltip query for one of them needs: the unit, and for an immediate expression the
/// substituted source and the position in it. The engine's buffers hold Count records of three
/// 32-bit values (kind, priority, name length) and the names one after another.
/// </summary>
public class CompletionResultSet : ISuggestionSource
{
	public readonly CompletionSession Session;
	public readonly string ImmediateSource;
	public readonly int ImmediateLine;
	public readonly int ImmediateColumn;

	/// <summary>
	/// The range of the expression that gets template brackets with the completion; default when
	/// none does.
	/// </summary>
	public CompletionTemplate Template;

	/// <summary>
	/// Names that start with an underscore are hidden from the list.
	/// </summary>
	public bool FilterUnderscored;

	/// <summary>
	/// The engine's completions, followed by the entries merged in afterwards (code snippets,
	/// the replacements that a gesture suggests).
	/// </summary>
	public ILimitBase[] Items { get; private set; }

	public CompletionResultSet(CompletionSession session, string immediateSource, int immediateLine, int immediateColumn)
	{
		Session = session;
		ImmediateSource = immediateSource;
		ImmediateLine = immediateLine;
		ImmediateColumn = immediateColumn;
		Items = ReadItems(session);
	}

	/// <summary>
	/// A copy of a result set with more entries (the IDE's code snippets) after its own.
	/// </summary>
	public CompletionResultSet(CompletionResultSet source, IEnumerable<ILimitBase> extraItems)
	{
		Session = source.Session;
		ImmediateSource = source.ImmediateSource;
		ImmediateLine = source.ImmediateLine;
		ImmediateColumn = source.ImmediateColumn;
		Template = source.Template;
		FilterUnderscored = source.FilterUnderscored;
		Items = source.Items.Concat(extraItems).ToArray();
	}

	public FileHandle Handle => Session.Unit;

	/// <summary>
	/// What the engine says about the list as a whole.
	/// </summary>
	public CompletionMetadata Metadata => Session.Metadata;

	public void AddItems(IEnumerable<ILimitBase> items)
	{
		Items = Items.Concat(items).ToArray();
	}

	/// <summary>
	/// The entries that the list shows: with FilterUnderscored, the engine's completions whose
	/// names start with an underscore are left out.
	/// </summary>
	public ILimitBase[] GetItems()
	{
		if (!FilterUnderscored)
			return Items;
		return Items.Where(i => !(i is CompletionItem c && c.Name.StartsWith("_"))).ToArray();
	}

	CompletionItem[] ReadItems(CompletionSession session)
	{
		const int RecordSize = 12;
		int count = Math.Min(session.Count, (session.Tokens?.Length ?? 0) / RecordSize);
		string names = session.Lines == null ? "" : Encoding.UTF8.GetString(session.Lines);
		var items = new CompletionItem[count];
		int nameOffset = 0;
		for (int i = 0; i < count; i++)
		{
			var info = new ItemInfo
			{
				Kind = (ErrorCode)BitConverter.ToInt32(session.Tokens, i * RecordSize),
				Priority = BitConverter.ToInt32(session.Tokens, i * RecordSize + 4),
				TextLength = BitConverter.ToInt32(session.Tokens, i * RecordSize + 8),
			};
			int length = Math.Max(0, Math.Min(info.TextLength, names.Length - nameOffset));
			items[i] = new CompletionItem(this, names.Substring(nameOffset, length), info);
			nameOffset += length;
		}
		return items;
	}

	public struct ItemInfo
	{
		/// <summary>
		/// The kind of the entity that the completion names.
		/// </summary>
		public ErrorCode Kind;

		/// <summary>
		/// Lower values sort first.
		/// </summary>
		public int Priority;

		/// <summary>
		/// The length of the name in characters.
		/// </summary>
		public int TextLength;
	}

	public class CompletionItem : ILimitBase
	{
		public readonly CompletionResultSet ResultSet;
		public readonly string Name;
		public readonly ItemInfo Info;

		public CompletionItem(CompletionResultSet resultSet, string name, ItemInfo info)
		{
			ResultSet = resultSet;
			Name = name;
			Info = info;
		}

		public string Text => Name;

		/// <summary>
		/// The engine's completions have no flags of their own; the list orders them by Priority.
		/// </summary>
		public CompletionItemFlags Flags => CompletionItemFlags.None;

		/// <summary>
		/// The engine's completion records carry no description of their own.
		/// </summary>
		public CompletionDescription BuildDescription(CompletionContext context) => null;

		public override string ToString() => Name;
	}
}
