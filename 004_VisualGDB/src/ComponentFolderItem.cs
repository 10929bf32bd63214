/// <summary>
/// Acts as a component source over one folder, whose Root is that folder, and a settable array of
/// component entries; Children is always empty and FindItem always returns null.
/// </summary>
internal class ComponentFolderItem : CodeModel2.ComponentSource
{
	public FolderInfo Folder;
	public string DisplayName;
	private ComponentEntry[] _Components;

	/// <summary>
	/// Each read returns a new empty array.
	/// </summary>
	public CodeModel2.ItemTreeNode[] Children
	{
		get
		{
			return new CodeModel2.ItemTreeNode[0];
		}
	}

	public ComponentEntry[] Components
	{
		get
		{
			return _Components;
		}
		set
		{
			_Components = value;
		}
	}

	public FolderInfo Root
	{
		get
		{
			return Folder;
		}
	}

	public CodeModel2.ItemTreeNode FindItem(CodeModel2.ItemQuery query)
	{
		return null;
	}
}
