/// <summary>
/// The states recorded at earlier stops, oldest first, and the program's current state.
/// </summary>
public class GDBExecutionState
{
	public IBoundGDBExecutionState[] RecordedStates;
	public NodeInfo.ExecutionState Current;
	/// <summary>
	/// The generation of the debugger state: it grows with each stop that the IDE control
	/// records, so that a step that quoted the state of one generation asks only for newer ones.
	/// </summary>
	public int Generation;
}
