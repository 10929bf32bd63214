namespace Dravidor.GUI.Portable.FilesAndLists
{
	/// <summary>
	/// An entry created by the owner of the editor and shown with its CustomItemTemplate.
	/// </summary>
	public interface IExpandableListEditorCustomItem : IExpandableListEditorItemBase
	{
	}
}
