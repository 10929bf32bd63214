namespace Dravidor.GUI.Portable.FilesAndLists
{
	/// <summary>
	/// An entry edited as one line of text.
	/// </summary>
	public interface IExpandableListEditorTextItemBase : IExpandableListEditorItemBase
	{
		string Text { get; set; }
	}
}
