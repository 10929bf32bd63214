/// <summary>
/// The result of a symbol lookup at one position (CppSession.CreateSymbolQuery), copied out of
/// the engine's query before the session releases it: Count entries in the token and line
/// buffers, as for completions. A default value means that nothing was found. For argument hints
/// the records are the overloads of the function called at the position: two 32-bit values each
/// (attributes, parameter count) in the token buffer, and in the line buffer, one after another
/// and each ended by a zero character, the name, the return type and the comment of each overload
/// followed by the type and the name of each of its parameters.
/// </summary>
public struct SymbolQuery
{
	public readonly int Count;
	public readonly byte[] Tokens;
	public readonly byte[] Lines;

	/// <summary>
	/// The ranges of the signatures and of their parameters in the text the query was made in;
	/// the engine's buffers above are not read into them here, so they start empty.
	/// </summary>
	public RangeList Signature;
	public RangeList Parameters;

	public SymbolQuery(IPositionQueryResult result, NativeEngine engine)
	{
		int count, tokenBytes, lineBytes;
		result.g_2(out count, out tokenBytes, out lineBytes);
		Tokens = new byte[tokenBytes];
		Lines = new byte[lineBytes];
		int available = (tokenBytes == 0) ? 0 : result.e_2(Tokens, tokenBytes, Lines, lineBytes);
		Count = System.Math.Min(count, available);
		Overloads = ReadOverloads(Count, Tokens, Lines);
	}

	/// <summary>
	/// The overloads that the query found; null when it found none.
	/// </summary>
	public readonly Overload[] Overloads;

	static Overload[] ReadOverloads(int count, byte[] tokens, byte[] lines)
	{
		const int RecordSize = 8;
		count = System.Math.Min(count, (tokens?.Length ?? 0) / RecordSize);
		if (count <= 0)
			return null;

		var strings = (lines == null ? "" : System.Text.Encoding.UTF8.GetString(lines)).Split('\0');
		int next = 0;
		string NextString() => next < strings.Length ? strings[next++] : null;

		var result = new Overload[count];
		for (int i = 0; i < count; i++)
		{
			var overload = new Overload
			{
				Attributes = System.BitConverter.ToInt32(tokens, i * RecordSize),
				Name = NextString(),
				ReturnType = NextString(),
				Comment = ToCommentBlocks(NextString()),
				Parameters = new Parameter[System.Math.Max(0, System.BitConverter.ToInt32(tokens, i * RecordSize + 4))],
			};
			for (int j = 0; j < overload.Parameters.Length; j++)
				overload.Parameters[j] = new Parameter { Type = NextString(), Name = NextString() };
			result[i] = overload;
		}
		return result;
	}

	/// <summary>
	/// The engine gives a declaration's comment as its text without the comment markers; it is
	/// read as one Doxygen block. Null when there is none.
	/// </summary>
	static LineBuffer[] ToCommentBlocks(string comment)
	{
		if (string.IsNullOrEmpty(comment))
			return null;
		return new[] { new LineBuffer { Source = CommentLineKind.DoxygenBlock, Lines = new System.Collections.Generic.List<string>(comment.Replace("\r", "").Split('\n')), IsComplete = true } };
	}

	/// <summary>
	/// One signature of the called function.
	/// </summary>
	public class Overload
	{
		public string Name;
		public string ReturnType;

		/// <summary>
		/// The documentation comment of the declaration.
		/// </summary>
		public LineBuffer[] Comment;

		/// <summary>
		/// The engine's flags of the declaration (static, const, virtual, deprecated...).
		/// </summary>
		public int Attributes;

		public Parameter[] Parameters;
	}

	public struct Parameter
	{
		public string Type;
		public string Name;
	}

	/// <summary>
	/// Source ranges that move together.
	/// </summary>
	public struct RangeList
	{
		public ZalmeZa.Editor.Coordinates.SourceRange[] Ranges;

		/// <summary>
		/// Moves ranges found in a text that starts at (line, column) of the file to the file's
		/// coordinates: every line moves by line, and the column of the text's first line by column.
		/// </summary>
		public void Shift(int line, int column)
		{
			if (Ranges == null)
				return;
			for (int i = 0; i < Ranges.Length; i++)
				Ranges[i] = new ZalmeZa.Editor.Coordinates.SourceRange(Shift(Ranges[i].InclusiveStart, line, column), Shift(Ranges[i].ExclusiveEnd, line, column));
		}

		static ZalmeZa.Editor.Coordinates.SourceCoordinates Shift(ZalmeZa.Editor.Coordinates.SourceCoordinates position, int line, int column)
		{
			return new ZalmeZa.Editor.Coordinates.SourceCoordinates(position.Line + line, position.Line == 0 ? position.CharOffset + column : position.CharOffset);
		}
	}
}
