using ZalmeZa.Commands;

namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// Synchronizes a directory of the source machine into a directory of this computer.
	/// </summary>
	public class DirectoryTransferAction : CustomActionBase
	{
		public RemoteHostSettings SourceHost;
		public string SourceDirectoryPath;
		public string DestinationDirectoryPath;

		public DirectoryTransferAction ExpandVariables(BuildEnvironment env)
		{
			return new DirectoryTransferAction { SourceHost = SourceHost, SourceDirectoryPath = env.ExpandVariables(SourceDirectoryPath), DestinationDirectoryPath = env.ExpandVariables(DestinationDirectoryPath), SkipWhenRunningCommandList = SkipWhenRunningCommandList };
		}

		public override string ToString() => "Synchronize " + SourceDirectoryPath + " to " + DestinationDirectoryPath;
	}
}
