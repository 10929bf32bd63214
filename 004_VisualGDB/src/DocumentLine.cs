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
}
