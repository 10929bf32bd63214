namespace VisualGDB.Backend.Subsystems
{
	/// <summary>
	/// The tracing options of a run from the command line (/traceconfig:, /skipstops:,
	/// /tracereport:, /usetracesubdir, /xmltracereport:); it travels inside
	/// IDELevelProjectInfoForDebugging.
	/// </summary>
	public class TracingParameterSet
	{
		/// <summary>
		/// An exported tracepoint set; when given, the tracepoint cache reads it instead of the
		/// project's own tracepoints.
		/// </summary>
		public string FileName;

		/// <summary>
		/// Stop reasons after which the traced program is resumed.
		/// </summary>
		public string[] SkipStops;

		/// <summary>
		/// The binary trace report to write.
		/// </summary>
		public string ReportFile;

		public bool UseTraceSubdirectory;

		/// <summary>
		/// The XML report made from the binary one when the session ends.
		/// </summary>
		public string ExportedDescription;
	}
}
