using MeldeTia.Text;

/// <summary>
/// A quoted source line with the token span found on it (ProjectCodeSense.GetTokenSpans): the
/// zero-based line, the column where the token starts, the line's text without its line break and
/// trailing spaces, and the token's length.
/// </summary>
public struct SourceLine2
{
	public int Line;
	public int Column;
	public string Text;
	public int Length;

	/// <summary>
	/// The line as coloured blocks of the given kind, with the token span in the Highlight kind;
	/// a span outside the text leaves the whole line in the given kind.
	/// </summary>
	public ColoredTextBlockCollection CreateNormalHighlightBlocks(CacheScope normalKind)
	{
		string text = Text ?? "";
		if (Column < 0 || Length <= 0 || Column + Length > text.Length)
			return new ColoredTextBlockCollection(typeof(CacheScope), new ColoredTextBlock(text, (int)normalKind));
		return new ColoredTextBlockCollection(typeof(CacheScope),
			new ColoredTextBlock(text.Substring(0, Column), (int)normalKind),
			new ColoredTextBlock(text.Substring(Column, Length), (int)CacheScope.Highlight),
			new ColoredTextBlock(text.Substring(Column + Length), (int)normalKind));
	}
}
