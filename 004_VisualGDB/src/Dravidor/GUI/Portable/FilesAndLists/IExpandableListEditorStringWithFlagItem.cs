namespace Dravidor.GUI.Portable.FilesAndLists
{
	/// <summary>
	/// A string with an on/off flag (stored as a +/- prefix).
	/// </summary>
	public interface IExpandableListEditorStringWithFlagItem : IExpandableListEditorItemBase
	{
		string Text { get; set; }
		bool Flag { get; set; }
	}
}
