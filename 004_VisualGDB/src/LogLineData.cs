/// <summary>
/// A build log line as shown: its text, its style, the source location it names and the part of
/// the text that links to that location.
/// </summary>
public struct LogLineData
{
	public string Text;
	public BrushKind2 Brush;
	public LogSource FilePosition;

	/// <summary>
	/// The source location the line names (FilePosition).
	/// </summary>
	public LogSource Source => FilePosition;
	/// <summary>
	/// Where the linked text starts in the line and how long it is; 0 and 0 when nothing is linked.
	/// </summary>
	public int LinkStart;
	public int LinkLength;

	public LogLineData(string text, BrushKind2 brush, LogSource position)
	{
		Text = text;
		Brush = brush;
		FilePosition = position;
		LinkStart = 0;
		LinkLength = 0;
	}

	/// <summary>
	/// The group's text is the link.
	/// </summary>
	public LogLineData(string text, BrushKind2 brush, LogSource position, BasicRegexGroup link)
		: this(text, brush, position)
	{
		if (link != null && link.Success)
		{
			LinkStart = link.Index;
			LinkLength = link.Length;
		}
	}

	/// <summary>
	/// The link runs from the start of groups[firstGroup] to the end of the last of the
	/// groupCount groups after it (the file, then the line and column).
	/// </summary>
	public LogLineData(string text, BrushKind2 brush, LogSource position, BasicRegexGroup[] groups, int firstGroup, int groupCount)
		: this(text, brush, position)
	{
		var first = groups[firstGroup];
		if (!first.Success)
			return;
		int end = first.Index + first.Length;
		for (int i = firstGroup + 1; i <= firstGroup + groupCount && i < groups.Length; i++)
			if (groups[i].Success && groups[i].Length > 0)
				end = groups[i].Index + groups[i].Length;
		LinkStart = first.Index;
		LinkLength = end - first.Index;
	}

	public override string ToString() => Text;
}
