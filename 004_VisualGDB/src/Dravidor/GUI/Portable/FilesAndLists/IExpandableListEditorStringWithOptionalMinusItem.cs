namespace Dravidor.GUI.Portable.FilesAndLists
{
	/// <summary>
	/// A string that is on unless stored with a leading minus.
	/// </summary>
	public interface IExpandableListEditorStringWithOptionalMinusItem : IExpandableListEditorItemBase
	{
		string Text { get; set; }
		bool Flag { get; set; }
	}
}
