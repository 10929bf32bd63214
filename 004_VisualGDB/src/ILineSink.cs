/// <summary>
/// Receives text output one line at a time (build output, team-settings synchronisation
/// messages); OnFinished is called once after the last line.
/// </summary>
public interface ILineSink
{
	void WriteMessage(string line);
	void OnFinished();
}
