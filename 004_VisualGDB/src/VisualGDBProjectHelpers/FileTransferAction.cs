using ManagedLibSSH2.QuickSync;
using ZalmeZa.Commands;

namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// One file copied from one machine to another (a custom action of the project, or a built file
	/// deployed to the machine it runs on). A host that is not set is this computer.
	/// </summary>
	public class FileTransferAction : CustomActionBase
	{
		public RemoteHostSettings SourceHost;
		public string SourceFilePath;
		public RemoteHostSettings DestinationHost;
		public string DestinationFilePath;
		/// <summary>
		/// When an existing destination file is replaced (Always: every time).
		/// </summary>
		public QuickSyncOverwriteTrigger OverwriteTrigger;

		/// <summary>
		/// A copy whose paths have the project's variables expanded.
		/// </summary>
		public FileTransferAction ExpandVariables(BuildEnvironment env)
		{
			return new FileTransferAction
			{
				SourceHost = SourceHost, SourceFilePath = env.ExpandVariables(SourceFilePath), DestinationHost = DestinationHost, DestinationFilePath = env.ExpandVariables(DestinationFilePath), OverwriteTrigger = OverwriteTrigger, SkipWhenRunningCommandList = SkipWhenRunningCommandList
			};
		}
	}
}
