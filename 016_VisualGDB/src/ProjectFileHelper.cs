using VisualGDB;

/// <summary>
/// Loads the settings of the IDE's projects from their settings files.
/// </summary>
internal static class ProjectFileHelper
{
	/// <summary>
	/// The settings stored in the file, or null when there is no such file. A file that exists but
	/// cannot be read throws.
	/// </summary>
	public static VisualGDBProjectSettings2 LoadSettings(ProjectSettingsFileInfo settingsFile)
	{
		if (settingsFile == null || !settingsFile.SettingsFileExists)
			return null;
		return VisualGDBProjectSettings2.Load(settingsFile);
	}
}
