namespace VisualGDB.Common_GUI.WPF.Property_pages
{
	/// <summary>
	/// The project properties page of the smart terminal, which ProjectContextTracker's
	/// OpenEnvironmentSetEditor asks the properties window to show (by its Stub type, as the window
	/// selects pages by their descriptor type). The project's terminal settings
	/// (ProjectSmartTerminalSettings) hold no field yet, so no subsystem lists the page and the
	/// window opens on its first page.
	/// </summary>
	internal static class SmartTerminalSettingsPage
	{
		internal class Stub : SettingsCaster.PropertyPageFactoryBase
		{
		}
	}
}
