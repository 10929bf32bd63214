/// <summary>
/// What the engine hands back for a tooltip or completion-detail query (CppSession.GetCompletions):
/// its counts, and the text of the tooltip, one entry per line: the comment lines before the
/// declaration, the declaration and the comment lines after it, as they stand in the source.
/// </summary>
public class TooltipData
{
	public int a;
	public int b;
	public int c;
	public int d;
	/// <summary>
	/// The number of completions.
	/// </summary>
	public int e;
	public int f;
	public int g;

	public string[] Lines;
}
