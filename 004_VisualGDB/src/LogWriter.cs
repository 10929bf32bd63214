using VisualGDB.Builder;

/// <summary>
/// Writes the program's own messages into a build log, beside the lines of the build tools.
/// </summary>
internal static class LogWriter
{
	/// <summary>
	/// The message is no build-tool output, so it carries no structured message.
	/// </summary>
	public static void WriteMessage(IFormattedBuildLogLineSink sink, string message)
	{
		sink?.OutputBuildMessage(message, message);
	}
}
