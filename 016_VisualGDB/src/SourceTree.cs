/// <summary>
/// The language service's model of one source file; a parse request carries it.
/// </summary>
public interface SourceTree
{
}
