using System;
using System.Text;

/// <summary>
/// The completions that the engine found at one position (ProjectCodeSense.GetCompletions), with
/// what a later tooltip query for one of them needs: the unit, and for an immediate expression the
/// substituted source and the position in it. The engine's buffers hold Count records of three
/// 32-bit values (kind, priority, name length) and the names one after another.
/// </summary>
public class CompletionResultSet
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

	public readonly CompletionItem[] Items;

	public CompletionResultSet(CompletionSession session, string immediateSource, int immediateLine, int immediateColumn)
	{
		Session = session;
		ImmediateSource = immediateSource;
		ImmediateLine = immediateLine;
		ImmediateColumn = immediateColumn;
		Items = ReadItems(session);
	}

	public FileHandle Handle => Session.Unit;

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

	public class CompletionItem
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

		public override string ToString() => Name;
	}
}
