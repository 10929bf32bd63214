using VisualGDB.Backend.Subsystems.Debugging;
using ZalmeZa.Commands;

namespace VisualGDB.Backend.Subsystems
{
	/// <summary>
	/// A built file that the debugged program needs on the target: where it is built, where it is
	/// deployed to, and when.
	/// </summary>
	public class DependentArtifact
	{
		public RemoteHostSettings BuildHost;
		public RemoteHostSettings DeploymentHost;
		public string BuildPath;
		public string DeploymentPath;
		/// <summary>
		/// Null leaves the decision to the debug settings.
		/// </summary>
		public RemoteDebugSubsystemSettings.DeploymentCondition? DeploymentCondition;
		public RemoteHostSettings MachineToRunGDBServer;
		public string ShortProjectName;
		public bool ContainsDebugSymbols;

		public DependentArtifact Clone()
		{
			return (DependentArtifact)MemberwiseClone();
		}

		public bool IsSameBuildMachine(RemoteHostSettings host)
		{
			return RemoteHostSettings.AreEqual(BuildHost, host);
		}
	}
}
