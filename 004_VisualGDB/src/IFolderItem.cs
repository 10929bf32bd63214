/// <summary>
/// A tree item that can be put into a virtual folder; Item is the ID that the folder's Contents
/// list holds for it.
/// </summary>
public interface IFolderItem
{
	string Item { get; }
}
