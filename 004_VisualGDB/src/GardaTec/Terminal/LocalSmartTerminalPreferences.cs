namespace GardaTec.Terminal
{
	/// <summary>
	/// The smart terminal's preferences of one user for one project, kept in the project's .user
	/// preferences (PreferencesStore.Terminal) and not shared; the project's terminal context carries
	/// them (ProjectLevelSmartTerminalContext.LocalPreferences). No part reads a field of them, so
	/// they hold none yet (as GlobalSmartTerminalPreferences).
	/// </summary>
	public class LocalSmartTerminalPreferences
	{
	}
}
