/// <summary>
/// Where a view copies the text of a selection to (the clipboard).
/// </summary>
public interface ITextOutput
{
	string Text { set; }
}
