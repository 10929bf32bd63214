/// <summary>
/// A log that a long code-sense step (such as translating a file's entity ranges) writes its
/// progress to.
/// </summary>
public interface ProgressLogger
{
	void LogMessage(LogSeverity severity, string text);
}
