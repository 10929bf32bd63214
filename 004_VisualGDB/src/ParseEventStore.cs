/// <summary>
/// Starts parses in the native engine (see NativeEngine.l1).
/// </summary>
public interface ParseEventStore
{
	pj3 a_2(ActivityState state, zi1 sources);
}
