/// <summary>
/// Reads one build message from the lines of a build log, one line at a time (made by an
/// IPathTranslator for the line that starts it).
/// </summary>
public interface IConfigReader
{
	/// <summary>
	/// <paramref name="state"/> is shared by the readers of one log; <paramref name="status"/>
	/// receives the message (or note) that the line itself shows; <paramref name="linesToSkip"/>
	/// counts the lines before this one that turned out not to belong to the message.
	/// </summary>
	ParseResult2 ReadSettings(string line, ref ParseState state, IPathResolver resolver, ref BuildMessageState status, out LogLineData result, out int linesToSkip);

	/// <summary>
	/// The message read so far; <paramref name="interrupted"/> is set when it ended because a
	/// line did not belong to it.
	/// </summary>
	BuildMessage CreateHandle(bool interrupted);
}
