using VisualGDB.Interfaces.Plugins;

/// <summary>
/// One configuration (e.g. "Debug|Win32") of a project that IProjectInfo wraps.
/// </summary>
public interface ConfigurationBase
{
	/// <summary>
	/// The configuration's name and platform.
	/// </summary>
	ConfigurationIdentifier Store { get; }

	/// <summary>
	/// The IDE's object for the configuration, looked up again after the project was reloaded.
	/// </summary>
	IVCConfiguration Configuration { get; }

	/// <summary>
	/// The include directories that the IDE's IntelliSense uses for this configuration, in native form.
	/// </summary>
	string[] GetIntelliSenseDirectories();
}
