using VisualGDBProjectHelpers;

namespace VisualGDB.Backend.Subsystems
{
	/// <summary>
	/// Debug settings of the subsystems that start GDB on the program directly (on this machine or a
	/// remote one), as opposed to going through an embedded debug method or a device bridge.
	/// </summary>
	public class DirectDebugSubsystemSettingsBase : Debugging.DebugSubsystemSettingsBase
	{
		public GDBLaunchParameters LaunchGDBSettings;
		/// <summary>
		/// Breaks into the program with Ctrl+Break instead of Ctrl+C.
		/// </summary>
		public bool GenerateCtrlBreakInsteadOfCtrlC;
		/// <summary>
		/// Set once the user has chosen to keep program arguments that refer to undefined variables,
		/// so that they are not asked again.
		/// </summary>
		public bool SuppressArgumentVariablesCheck;
	}
}
