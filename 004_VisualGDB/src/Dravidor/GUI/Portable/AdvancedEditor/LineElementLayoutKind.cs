namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// Where a line element is placed: in the text flow, in the space above or below the line,
	/// over the whole text of the line, or on a side bar next to it.
	/// </summary>
	public enum LineElementLayoutKind
	{
		Inline,
		TopMargin,
		BottomMargin,
		OverEntireText,
		SideBar,
	}
}
