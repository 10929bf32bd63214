namespace GardaTec.Terminal
{
	/// <summary>
	/// The smart terminal's settings that a project keeps in its settings file
	/// (VisualGDBProjectSettings2.SmartTerminalSettings) and shares with everyone who opens it; the
	/// project's terminal context carries them (ProjectLevelSmartTerminalContext.Settings) and the
	/// project's Smart Terminal page edits them. No part reads a field of them, so they hold none yet
	/// (as GlobalSmartTerminalPreferences).
	/// </summary>
	public class ProjectSmartTerminalSettings
	{
	}
}
