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

	/// <summary>
	/// Readies the loader at the package's start: the subsystem and extension types that a
	/// settings file can hold are gathered once here (a scan of the library's types), so that the
	/// first project that opens does not wait for it.
	/// </summary>
	public static void PreloadSerializationTypes()
	{
		_ = VisualGDBProjectSettings2.SerializationTypes;
	}
}
