namespace ZalmeZa.Debugging
{
	/// <summary>
	/// How the graph window plots variables (shown and edited by the graph window).
	/// </summary>
	[ClassLabel("Debugger/Graphs")]
	public class DebuggerGraphPreferences
	{
		/// <summary>
		/// Milliseconds between two updates of the plotted graphs.
		/// </summary>
		public int GraphUpdateInterval = 500;

		/// <summary>
		/// Seconds of the newest data that the graphs show; 0 shows all data.
		/// </summary>
		public int TrailingWindowSize;

		/// <summary>
		/// The intro hints that were dismissed; 0 while none was.
		/// </summary>
		public int IntroHintMask;

		/// <summary>
		/// The IDs of the range functions shown for a selected range, separated by ';'.
		/// </summary>
		public string EnabledRangeFunctions = "min;max;average";
	}
}
