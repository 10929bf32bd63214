namespace Dravidor.GUI.Portable.FilesAndLists
{
	/// <summary>
	/// An entry of a folder list (the text is a folder path).
	/// </summary>
	public interface IExpandableListEditorFolderItem : IExpandableListEditorTextItemBase
	{
	}
}
