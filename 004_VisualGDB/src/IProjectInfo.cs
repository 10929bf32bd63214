using VisualGDB;

/// <summary>
/// A project of the open solution as the package sees it: its file, name, configurations and
/// settings file.
/// </summary>
public interface IProjectInfo
{
	/// <summary>
	/// The full path of the project file.
	/// </summary>
	string FullName { get; }

	/// <summary>
	/// The project's name as the solution shows it.
	/// </summary>
	string Name2 { get; }

	/// <summary>
	/// The project's name, unique within the solution.
	/// </summary>
	string UniqueName { get; }

	/// <summary>
	/// The IDE's own project object.
	/// </summary>
	object NativeProject { get; }

	ConfigurationIdentifier ActiveConfiguration { get; }

	ConfigurationBase[] Configurations { get; }

	/// <summary>
	/// Returns null for a configuration the project does not have, unless throwIfNotFound is set.
	/// </summary>
	ConfigurationBase GetConfiguration(ConfigurationIdentifier configuration, bool throwIfNotFound = true);

	/// <summary>
	/// The settings file of the given configuration, or of the active one when it is null.
	/// </summary>
	ProjectSettingsFileInfo GetSettingsFileInfo(ConfigurationBase configuration = null);

	/// <summary>
	/// Opens the existing settings file; with writeable set, it is saved when the result is disposed.
	/// </summary>
	IVisualGDBPackageWrapper OpenSettings(bool writeable);

	/// <summary>
	/// The values of a project setting; given a file extension such as ".h", the project's files
	/// with that extension.
	/// </summary>
	string[] GetPropertyValues(string settingName);

	/// <summary>
	/// Drops what the wrapper has cached of the IDE's project object, after the IDE closed and
	/// reopened the solution, so that the next use looks the project up again.
	/// </summary>
	void UpdatePathCaches();
}
