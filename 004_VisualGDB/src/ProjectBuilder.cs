/// <summary>
/// Builds, rebuilds or cleans a project for the command-line program (VisualGdbBuildRunner).
/// </summary>
internal class ProjectBuilder
{
	/// <summary>
	/// What the command line says about the build beyond the project itself (/config:,
	/// /platform:, /solution:, /generatedmakefile:, /targetpath:, /cancelevent:).
	/// </summary>
	public class BuildSettings
	{
		/// <summary>
		/// Name of an event that cancels the build when it is set.
		/// </summary>
		public string CancelEvent;
		public string Configuration;
		public string GeneratedMakefile;
		public string TargetPath;
		public string Platform;
		public string WorkingDirectory;
		public string SolutionPath;
	}

	/// <summary>
	/// A project resolved from the command line: its project file (where there is one), its
	/// settings file and the build settings.
	/// </summary>
	public class ProjectLaunchInfo
	{
		public string ProjectFile;
		public string SettingsFile;
		public BuildSettings BuildSettings;
	}

	/// <summary>
	/// What the IDE would pass on about the project when it is debugged, made from the command
	/// line: the selected configuration, platform and target (each null where not given; a
	/// relative target path is taken from the current directory).
	/// </summary>
	public static VisualGDB.Backend.Subsystems.IDELevelProjectInfoForDebugging GetDebuggingInfo(ProjectLaunchInfo launchInfo)
	{
		var settings = launchInfo.BuildSettings ?? new BuildSettings();
		return new VisualGDB.Backend.Subsystems.IDELevelProjectInfoForDebugging
		{
			ConfigurationNameOverride = settings.Configuration,
			ExplicitPlatformName = settings.Platform,
			TargetPath = settings.TargetPath == null ? null : System.IO.Path.GetFullPath(settings.TargetPath),
		};
	}
}
