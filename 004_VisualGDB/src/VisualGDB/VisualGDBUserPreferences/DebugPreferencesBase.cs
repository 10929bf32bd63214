namespace VisualGDB.VisualGDBUserPreferences
{
	/// <summary>
	/// The user's own settings of a debug session, kept beside the project and not shared with
	/// it: what the session's plug-ins remember between runs.
	/// </summary>
	public class DebugPreferencesBase
	{
		/// <summary>
		/// The settings of the RTOS thread plug-in, as it last reported them.
		/// </summary>
		public BSPEngine.PropertyDictionary RTOSThreadPluginSettings;

		/// <summary>
		/// The user's changes to GDB's signal handling (stop, print, pass), as the GDB session
		/// window's signal settings last set them.
		/// </summary>
		public GdbSession.SignalInfo[] ChangedSignals;

		/// <summary>
		/// The catchpoints that the user set in the GDB session window.
		/// </summary>
		public CatchpointSummary CatchpointConfiguration;

		/// <summary>
		/// The real-time watch window's watches, as it last saved them.
		/// </summary>
		public VisualGDB.Backend.AdvancedAnalysis.RealTimeWatchPreferences RealTimeWatchPreferences;

		/// <summary>
		/// The breakpoints of the CMake debugger, as the last CMake debug session left them.
		/// </summary>
		public VisualGDBExtensibility.PersistentBreakpoints.CMakeBreakpoint[] CMakeBreakpoints;

		/// <summary>
		/// The settings of the project's last profiling session, as the profile command saved them
		/// (ProfilingHelpers), offered again the next time.
		/// </summary>
		public LanlaLix.LanlaLixSettings LastProfilingSettings;

		/// <summary>
		/// The user's smart terminal preferences for the project (PreferencesStore.Terminal).
		/// </summary>
		public GardaTec.Terminal.LocalSmartTerminalPreferences SmartTerminal;
	}
}
