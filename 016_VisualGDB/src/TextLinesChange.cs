using ZalmeZa.Editor.Coordinates;

/// <summary>
/// One edit of an open document's text as the IDE reports it: the text from Start to OldEnd was
/// replaced by the text from Start to NewEnd.
/// </summary>
public struct TextLinesChange : CompletionCallback
{
	public readonly SourceCoordinates Start;
	public readonly SourceCoordinates OldEnd;
	public readonly SourceCoordinates NewEnd;

	public TextLinesChange(SourceCoordinates start, SourceCoordinates oldEnd, SourceCoordinates newEnd)
	{
		Start = start;
		OldEnd = oldEnd;
		NewEnd = newEnd;
	}

	/// <summary>
	/// The edit stays within one line: Start, OldEnd and NewEnd are all on it.
	/// </summary>
	public bool IsSingleLine => Start.Line == OldEnd.Line && Start.Line == NewEnd.Line;
}
