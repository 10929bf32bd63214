using BSPEngine;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;

namespace VisualGDB.Backend.UserProjectTemplate
{
	/// <summary>
	/// A template exported from a Linux project: where it was built and deployed, the toolchain it
	/// used and the directory its program went to.
	/// </summary>
	public class LinuxUserProjectTemplate : UserProjectTemplate
	{
		public LinuxProjectSubsystemSettings ProjectSettings;
		public ToolchainKey ToolchainID;
		public string DeploymentDir;
		public RemoteDebugSubsystemSettings DebugSettings;
	}
}
