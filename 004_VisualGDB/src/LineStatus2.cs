/// <summary>
/// The state a line shows in the editor's line status bar (one colour per value).
/// </summary>
public enum LineStatus2
{
	None
}
