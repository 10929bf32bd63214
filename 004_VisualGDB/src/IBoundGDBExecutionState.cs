/// <summary>
/// A stop's state bound to the expressions recorded at it.
/// </summary>
public interface IBoundGDBExecutionState
{
	NodeInfo.ExecutionState Info { get; }
	/// <summary>
	/// The stop's index among the recorded ones; -1 for the current state.
	/// </summary>
	int StopIndex { get; }
	IRangeCalculator Expressions { get; }
	string GetTypeName(LocateQuery descriptor);
}
