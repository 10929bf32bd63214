namespace ZalmeZa.Debugging
{
	/// <summary>
	/// How live watch reads its values while the program runs (shown and edited by the graph
	/// window and the debugger tip popups).
	/// </summary>
	[ClassLabel("Debugger/Live Watch")]
	public class LiveWatchPreferences
	{
		/// <summary>
		/// Milliseconds between two reads of the watched values; 0 reads as often as the target
		/// answers.
		/// </summary>
		public int UpdateInterval = 200;
		/// <summary>
		/// No values are read while the program is stopped at a breakpoint.
		/// </summary>
		public bool SuspendDuringBreakpoints;
	}
}
