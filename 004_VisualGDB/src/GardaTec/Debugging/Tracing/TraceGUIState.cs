namespace GardaTec.Debugging.Tracing
{
	/// <summary>
	/// What the tracing windows show: tracepoints being edited with no events yet (Designing), the
	/// events of a running trace session (Recording), or those of a finished trace (Viewing).
	/// </summary>
	public enum TraceGUIState
	{
		Designing,
		Recording,
		Viewing,
	}
}
