namespace ZalmeZa.Debugging.Tracing
{
	/// <summary>
	/// How the tracepoint list is shown: its optional columns, how tracepoints are grouped, and
	/// whether a new tracepoint goes into the virtual folder selected in the list.
	/// </summary>
	[ClassLabel("Debugger/Tracepoints")]
	public class TracepointPreferences
	{
		public bool ShowLocationColumn = true;
		public bool ShowSymbolColumn = true;
		public bool ShowLevelColumn;
		public bool CreateNewTracepointsInSelectedFolder = true;
		public TracepointGroupingMode GroupingMode = TracepointGroupingMode.ByFolder;
	}
}
