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
	}
}
