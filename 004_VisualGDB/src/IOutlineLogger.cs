/// <summary>
/// Receives the outline parser's trace, one message at a time, tagged with the stage that wrote it.
/// </summary>
public interface IOutlineLogger
{
	void Log(ConditionalTracker.LogSeverity stage, string message);
}
