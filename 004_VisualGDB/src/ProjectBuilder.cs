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
}
