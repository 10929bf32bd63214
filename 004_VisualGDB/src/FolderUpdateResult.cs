/// <summary>
/// What the project did when a folder of its tree was renamed or removed: the folder's own paths
/// before and after (Primary), and those of each file under it (Related); the node ends the
/// operations that they hold once it has updated itself.
/// </summary>
public struct FolderUpdateResult
{
    public NodeResult Primary;
    public NodeResult[] Related;
}
