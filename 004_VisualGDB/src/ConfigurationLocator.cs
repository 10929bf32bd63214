using VisualGDB;

/// <summary>
/// Finds the settings of a project for the program's actions.
/// </summary>
internal static class ConfigurationLocator
{
	/// <summary>
	/// The settings of a project that has no settings file yet: every subsystem at its defaults.
	/// </summary>
	public static VisualGDBProjectSettings2 CreateDefaultSettings() => new VisualGDBProjectSettings2();

	/// <summary>
	/// Whether the IDE's inline builder can build the project: it builds the projects that
	/// ProjectBuilder builds, those built by make or CMake.
	/// </summary>
	public static bool SupportsInlineBuild(VisualGDBProjectSettings2 settings)
	{
		var build = settings?.Build;
		return build is VisualGDB.Backend.Subsystems.Build.Make.MakeBuildSubsystemSettings || build is VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings;
	}
}
