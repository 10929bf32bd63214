/// <summary>
/// Tree node with an error icon and a fix-and-reload message that browses the given folder by its
/// unique ID; UpdateFilter keeps the object only if it is a FolderNode3.
/// </summary>
internal class ErrorProjectNode : EmbeddedTreeNode
{
	private FolderNode3 _folder;

	public ErrorProjectNode(BuildSystemBase buildSystem, FolderNode3 folder) : base(buildSystem, false)
	{
		Path2 = new BrowseSettings(folder.UniqueID);
		UpdateFilter(folder);
		IconIndex = ExternalProjectImages.ExternalProjectImageIndex.Error;
		ShortName = "Fix build errors and reload the project.";
	}

	public override bool UpdateFilter(object obj)
	{
		FolderNode3 folder = obj as FolderNode3;
		if (folder != null)
		{
			_folder = folder;
			return true;
		}

		return false;
	}
}
