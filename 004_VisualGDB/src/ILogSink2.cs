/// <summary>
/// Receives text one line at a time, such as the output that a debug adapter reports.
/// </summary>
public interface ILogSink2
{
	void AppendLine(string line);
}
