using VisualGDB;

/// <summary>
/// Where the settings of one configuration of an IDE project are: the project file, the settings
/// file (.vgdbsettings, or the .vgdbcmake project file itself) and the configuration/platform pair
/// they were looked up for. ProjectLocator.GetLaunchSettings makes them; its default value (all
/// null) stands for "not found".
/// </summary>
internal struct LaunchSettings
{
	public string projectPath;
	public string settingsFilePath;
	public string configuration;
	public string platform;

	/// <summary>
	/// The settings file with the project it belongs to. For default(LaunchSettings) the file is
	/// null, so SettingsFileExists is false.
	/// </summary>
	public static ProjectSettingsFileInfo ToSettingsFileInfo(LaunchSettings settings)
	{
		return new ProjectSettingsFileInfo(settings.settingsFilePath, settings.projectPath);
	}
}
