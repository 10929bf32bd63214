/// <summary>
/// Marks an open document whose text buffer the package reads and edits directly
/// (DocumentTracker.OpenDocument2: LineCount, GetLineLength, GetText, ApplyEdit, TextChanged).
/// </summary>
public interface ITextBufferAccess
{
}
