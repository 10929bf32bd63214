/// <summary>
/// One thread of the debugged program as the session lists it (DebugContext.RawProperties).
/// </summary>
public class ThreadDescriptor
{
	public readonly int ID;
	public readonly string Name;
	public readonly string TargetID;
	public readonly string State;
	public readonly string Location;

	public ThreadDescriptor(int id, string name, string targetID, string state, string location)
	{
		ID = id;
		Name = name;
		TargetID = targetID;
		State = state;
		Location = location;
	}
}
