/// <summary>
/// The states recorded at earlier stops, oldest first, and the program's current state.
/// </summary>
public class GDBExecutionState
{
	public IBoundGDBExecutionState[] RecordedStates;
	public NodeInfo.ExecutionState Current;
}
