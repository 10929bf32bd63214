using System.Linq;

/// <summary>
/// Helpers of the ESP-IDF CMake projects' unit tests and of their toolchain's component folder.
/// </summary>
internal static class IdfNames
{
	/// <summary>
	/// The folder name that a toolchain's name gives (path separators and the characters that file
	/// names cannot hold replaced).
	/// </summary>
	public static string ToFolderName(string name) => NativePath.SanitizeName(name, NativePath.SanitizeOptions.Default);

	/// <summary>
	/// Adds to the open solution the test configurations (ConfigurationNames' twins) of those of
	/// its configurations that have none yet, so that the project's test configurations can be
	/// switched to (VS maps each to the project's configuration of its name); created tells whether
	/// any was added.
	/// </summary>
	public static void PrepareTestConfiguration(CMakeProjectModel project, out bool created)
	{
		var names = AppHost.ActionRunner.ActiveSession.SolutionConfigurations.Select(c => c.ImplicitConfigurationName).Where(n => n != null).Distinct().ToArray();
		var missing = names.Where(n => ConfigurationNames.GetMainConfigurationName(n) == null)
			.Select(ConfigurationNames.GetTestConfigurationName)
			.Except(names)
			.ToArray();

		created = missing.Length > 0;
		if (created)
			AppHost.ActionRunner.ActiveSession.UpdateSolutionConfigurations(null, missing, null, null);
	}
}
