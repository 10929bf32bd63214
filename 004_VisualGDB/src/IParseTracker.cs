/// <summary>
/// A running parse in the native engine (see NativeEngine).
/// </summary>
public interface IParseTracker
{
	/// <summary>
	/// Waits for the parse to end; false when the timeout passed first.
	/// </summary>
	bool c_2(int timeoutMs);

	void d_2(out CppEngine.SymbolSearchPhase phase, out string file, out string message, out int done, out int total);

	void b_2(out ParseMetadata metadata);

	void a_2();
}
