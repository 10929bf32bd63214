/// <summary>
/// The result of a symbol lookup at one position (CppSession.CreateSymbolQuery), copied out of
/// the engine's query before the session releases it: Count entries in the token and line
/// buffers, as for completions. A default value means that nothing was found.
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

	public SymbolQuery(vt4 result, NativeEngine engine)
	{
		int count, tokenBytes, lineBytes;
		result.g_2(out count, out tokenBytes, out lineBytes);
		Tokens = new byte[tokenBytes];
		Lines = new byte[lineBytes];
		int available = (tokenBytes == 0) ? 0 : result.e_2(Tokens, tokenBytes, Lines, lineBytes);
		Count = System.Math.Min(count, available);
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
