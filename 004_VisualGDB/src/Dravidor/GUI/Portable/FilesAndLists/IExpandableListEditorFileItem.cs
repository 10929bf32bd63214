namespace Dravidor.GUI.Portable.FilesAndLists
{
	/// <summary>
	/// An entry of a file list (the text is a file path).
	/// </summary>
	public interface IExpandableListEditorFileItem : IExpandableListEditorTextItemBase
	{
	}
}
