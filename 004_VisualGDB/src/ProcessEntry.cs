/// <summary>
/// One process of a target that can be attached to: its name (command line) and ID.
/// </summary>
internal class ProcessEntry
{
	public readonly string Name;
	public readonly int ProcessId;

	public ProcessEntry(string name, int processId)
	{
		Name = name;
		ProcessId = processId;
	}

	public override string ToString() => ProcessId + " - " + Name;
}
