namespace Dravidor.GUI.Portable.FilesAndLists
{
	/// <summary>
	/// An entry of a plain string list.
	/// </summary>
	public interface IExpandableListEditorPlainStringItem : IExpandableListEditorTextItemBase
	{
	}
}
