/// <summary>
/// The highlight colours of the editors (the "Highlight Colors\Advanced" palette of the theme):
/// text highlights, added/removed and success/error marks, the current line, the active selection
/// and the OK button.
/// </summary>
public enum BrushKind
{
	None,
	Highlight,
	SecondaryHighlight,
	StrongHighlight,
	Success,
	Error,
	Added,
	Removed,
	CurrentLine,
	SelectionActive,
	OkButtonBrush,
}
