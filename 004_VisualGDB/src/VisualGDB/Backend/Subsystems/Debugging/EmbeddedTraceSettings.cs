namespace VisualGDB.Backend.Subsystems.Debugging
{
	/// <summary>
	/// The instruction trace of an embedded debug session (EmbeddedDebugSubsystemSettings.TraceSettings,
	/// as the trace client reads it): where the coverage reports of the traced code are written.
	/// </summary>
	public class EmbeddedTraceSettings
	{
		/// <summary>
		/// The directory of the coverage reports; null when none are written.
		/// </summary>
		public string CoverageReportDirectory;
	}
}
