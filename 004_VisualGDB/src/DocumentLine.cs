/// <summary>
/// A line of an editor view that stands for a line of the underlying document (not a folded block
/// or an inserted line).
/// </summary>
public interface DocumentLine
{
	/// <summary>
	/// The zero-based number of the line in the document.
	/// </summary>
	int LineNumber { get; }

	/// <summary>
	/// The index of the document's record that the line shows (a log keeps one record a line, so
	/// there it is the line's number).
	/// </summary>
	int FragmentIndex { get; }
}
