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
}
