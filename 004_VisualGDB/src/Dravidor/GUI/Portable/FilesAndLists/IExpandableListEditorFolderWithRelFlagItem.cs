namespace Dravidor.GUI.Portable.FilesAndLists
{
	/// <summary>
	/// A folder entry with a choice between a relative and an absolute path; switching it converts the path.
	/// </summary>
	public interface IExpandableListEditorFolderWithRelFlagItem : IExpandableListEditorTextItemBase
	{
		bool RequestRelativePaths { get; set; }
	}
}
