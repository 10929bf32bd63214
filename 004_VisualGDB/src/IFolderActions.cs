/// <summary>
/// A project tree node or command handler that items can be added to (the parent of a source node).
/// </summary>
public interface IFolderActions
{
}
