/// <summary>
/// The name and system process ID of a debugged process, as the IDE's process list shows it.
/// </summary>
public class ProcessIdentity
{
	public readonly string Name;
	public readonly int ProcessID;

	public ProcessIdentity(string name, int processID)
	{
		Name = name;
		ProcessID = processID;
	}

	public override string ToString() => string.Format("{0} ({1})", Name, ProcessID);
}
