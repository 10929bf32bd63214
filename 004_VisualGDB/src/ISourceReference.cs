/// <summary>
/// The text that an indexed position (IIndexedSource) belongs to; a TextDocument is its own
/// source.
/// </summary>
public interface ISourceReference
{
}
