using ZalmeZa.Editor.Coordinates;

/// <summary>
/// The text of an open document as the code-sense engine reads it.
/// </summary>
public interface ITextSource
{
	/// <summary>
	/// The text of a range; an end past the end of its line takes the rest of that line. With
	/// clip set, a range that reaches past the document is cut to it instead of failing.
	/// </summary>
	string TextInRange(SourceRange range, bool clip);
}
