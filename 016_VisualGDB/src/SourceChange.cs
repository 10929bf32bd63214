/// <summary>
/// A change of a document that the editor hands to its source file extension.
/// </summary>
public interface SourceChange
{
}
