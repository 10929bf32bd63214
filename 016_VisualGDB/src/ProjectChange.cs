/// <summary>
/// A change of a project's tree that the IDE node shows once the tree has it: the item to select
/// (a new file or folder) and whether to start renaming it.
/// </summary>
public struct ProjectChange
{
	public readonly DocumentRef Item;
	public readonly bool Rename;

	public ProjectChange(DocumentRef item, bool rename)
	{
		Item = item;
		Rename = rename;
	}
}
