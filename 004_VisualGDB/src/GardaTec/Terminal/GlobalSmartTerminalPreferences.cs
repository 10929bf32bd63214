namespace GardaTec.Terminal
{
	/// <summary>
	/// The smart terminal's preferences that hold for every project: the user's global settings
	/// keep them (VisualGDBSettings.SmartTerminal, shown by the Smart Terminal options page), and
	/// the IDE package's terminal target hands them to the terminal for editing. No part reads a
	/// field of them, so they hold none yet.
	/// </summary>
	public class GlobalSmartTerminalPreferences
	{
	}
}
