using System.Drawing;

/// <summary>
/// How a highlighted range (or the selection) of a <see cref="ReadonlyTextBrowser"/> is drawn: a
/// brush for its text, a fill behind it and a pen for its outline. A null member leaves that part
/// as it is.
/// </summary>
public class TerminalStyle
{
	public Pen Border;
	public Brush Foreground = SystemBrushes.HighlightText;
	public Brush Background = SystemBrushes.Highlight;
}
