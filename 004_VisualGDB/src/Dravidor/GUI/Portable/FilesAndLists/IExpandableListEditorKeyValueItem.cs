namespace Dravidor.GUI.Portable.FilesAndLists
{
	/// <summary>
	/// A name=value entry.
	/// </summary>
	public interface IExpandableListEditorKeyValueItem : IExpandableListEditorItemBase
	{
		string Key { get; set; }
		string Value { get; set; }
	}
}
