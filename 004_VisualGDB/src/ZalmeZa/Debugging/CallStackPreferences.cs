namespace ZalmeZa.Debugging
{
	/// <summary>
	/// How the call stack view (and the frames in the thread view) are shown.
	/// </summary>
	[ClassLabel("Debugger/Call Stack")]
	public class CallStackPreferences
	{
		/// <summary>
		/// The view keeps what it shows instead of following each stop.
		/// </summary>
		public bool SuspendUpdates;
		/// <summary>
		/// Frames of the threads other than the current one are marked too.
		/// </summary>
		public bool HighlightInactiveFrames;
		public bool ShowFunctionArguments = true;
		public bool TrimTemplateSpecializations;
		public ColumnSet Columns = new ColumnSet();

		/// <summary>
		/// The optional columns of the view.
		/// </summary>
		public class ColumnSet
		{
			public bool Size;
			public bool AccumulatedSize;
			public bool Target;
			public bool MemoryRange;
		}
	}
}
