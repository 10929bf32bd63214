/// <summary>
/// A snippet tree node that holds other nodes: new and dropped nodes go into the nearest one.
/// </summary>
public interface ISnippetFolder
{
}
