/// <summary>
/// One line of a TextBuffer: its text and the line break that ends it (none on the last line).
/// </summary>
public class TextLine
{
	private readonly string _LineBreak;

	/// <summary>
	/// The text of the line without its line break; null for a line past the end of the buffer.
	/// </summary>
	public string Text { get; }

	/// <summary>
	/// The text of the line with its line break.
	/// </summary>
	public string RawText => Text == null ? null : Text + _LineBreak;

	public TextLine(string text, string lineBreak)
	{
		Text = text;
		_LineBreak = lineBreak ?? "";
	}
}
