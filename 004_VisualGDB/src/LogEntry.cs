using ZalmeZa.Building;
using ZalmeZa.Commands;

/// <summary>
/// One line of a log document as its viewer reads it back: the shown text and style, the command
/// line and build message it belongs to (null for plain lines), and the number of the line in the
/// log (-1 when not known).
/// </summary>
public struct LogEntry
{
	public readonly LogLineData Data;
	public readonly CommandLineAction CommandLine;
	public readonly AttachableBuildMessage BuildMessage;
	public readonly LogSource? RelatedLocation;
	public readonly object Tag;
	public readonly int LineNumber;

	public LogEntry(LogLineData data, CommandLineAction commandLine, AttachableBuildMessage buildMessage, LogSource? relatedLocation, object tag, int lineNumber)
	{
		Data = data;
		CommandLine = commandLine;
		BuildMessage = buildMessage;
		RelatedLocation = relatedLocation;
		Tag = tag;
		LineNumber = lineNumber;
	}

	public override string ToString() => Data.Text;
}
