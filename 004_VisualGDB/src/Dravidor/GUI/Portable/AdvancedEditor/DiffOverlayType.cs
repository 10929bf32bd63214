namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// What one row of the scroll bar marks for a reviewed change: whole added or deleted lines,
	/// text inserted, deleted or modified within a line, or more than one of these.
	/// </summary>
	public enum DiffOverlayType
	{
		None,
		AddedLines,
		DeletedLines,
		InsertedText,
		DeletedText,
		ModifiedText,
		Mixed,
	}
}
