using BSPEngine;

/// <summary>
/// Titles of the windows that ask the user about a project's build, with the project's
/// variables.
/// </summary>
internal static class BuildEnvironmentTitles
{
	/// <summary>
	/// "Locate the Linux executable to debug (Debug)": the kind of system the program runs on and,
	/// where the variables set it, the configuration.
	/// </summary>
	public static string FormatTitle(this BuildEnvironment env, ToolchainType platform)
	{
		string title = "Locate the " + DescribePlatform(platform) + "executable to debug";
		string configuration = env.ExpandVariables("$(ConfigurationName)");
		if (!string.IsNullOrEmpty(configuration) && !configuration.Contains("$("))
			title += " (" + configuration + ")";
		return title;
	}

	static string DescribePlatform(ToolchainType platform)
	{
		switch (platform)
		{
			case ToolchainType.Windows:
				return "Windows ";
			case ToolchainType.Linux:
				return "Linux ";
			case ToolchainType.Embedded:
				return "embedded ";
			case ToolchainType.AndroidApp:
			case ToolchainType.AndroidTool:
				return "Android ";
			default:
				return "";
		}
	}
}
