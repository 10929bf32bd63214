using VisualGDB.Backend.Subsystems;
using VisualGDB.Interfaces.Plugins;

/// <summary>
/// The build configuration file of one project configuration as its build subsystem holds it
/// (BuildSettingsProvider.GetCompilerInfo): what the configuration builds, and whether the file can
/// be copied for a new configuration or removed with the configuration
/// (ProjectConfiguration.CleanupProjectFiles).
/// </summary>
internal interface CompilerInfo
{
	ProjectTargetType TargetType { get; }

	bool SupportsCopy { get; }

	bool SupportsRemove { get; }

	/// <summary>
	/// Copies the configuration file under a new name, adds it to the project and returns the
	/// build settings that use the copy.
	/// </summary>
	BuildSubsystemSettingsBase CopyConfiguration(string newFileName, IProjectEditContext context);

	/// <summary>
	/// Deletes the configuration file and takes it out of the project.
	/// </summary>
	void RemoveConfigurationFile(IProjectEditContext context);
}
