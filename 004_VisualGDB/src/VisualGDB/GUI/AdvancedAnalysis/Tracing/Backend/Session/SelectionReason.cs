namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	/// <summary>
	/// Why the selected tracepoints changed.
	/// </summary>
	public enum SelectionReason
	{
		UserSelection,
	}
}
