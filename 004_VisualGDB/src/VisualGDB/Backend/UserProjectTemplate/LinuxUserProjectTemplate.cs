using BSPEngine;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;

namespace VisualGDB.Backend.UserProjectTemplate
{
	/// <summary>
	/// A template exported from a Linux project: where it was built and deployed, the toolchain it
	/// used, the directory its program went to and the project directory it came from.
	/// </summary>
	public class LinuxUserProjectTemplate : UserProjectTemplate
	{
		public LinuxProjectSubsystemSettings ProjectSettings;
		public ToolchainKey ToolchainID;
		public string DeploymentDir;
		public RemoteDebugSubsystemSettings DebugSettings;
		/// <summary>
		/// The directory of the project the template was exported from, that its relative paths
		/// start from.
		/// </summary>
		public string SourceProjectDirectory;

		public LinuxUserProjectTemplate()
		{
		}

		public LinuxUserProjectTemplate(string sourceProjectDirectory)
		{
			SourceProjectDirectory = sourceProjectDirectory;
		}
	}
}
