/// <summary>
/// Starts parses in the native engine (see NativeEngine.l1).
/// </summary>
public interface ParseEventStore
{
	IParseTracker a_2(ActivityState state, IParseInput sources);
}
