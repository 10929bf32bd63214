using System.Collections.Generic;
using System.Linq;
using ManagedLibSSH2.QuickSync;
using ZalmeZa.Commands;

namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// Uploads the files of a local directory that match FileMasks to a directory of a remote
	/// machine (with IncludeSubdirectories, only the SelectedDirectories when there are any): every
	/// time, only files that changed (TransferNewFilesOnly), or the ones that changed since the
	/// last upload that the local cache remembers (UsesLocalCache).
	/// </summary>
	public class SourceTransferAction : CustomActionBase
	{
		public RemoteHostSettings RemoteHost;
		public string LocalDirectory;
		public string RemoteDirectory;
		public bool IncludeSubdirectories;
		public List<string> FileMasks = new List<string>();
		public List<string> SelectedDirectories = new List<string>();
		public bool TransferNewFilesOnly;
		public bool UsesLocalCache;
		public bool DeleteDisappearedFiles;

		public SourceTransferAction ExpandVariables(BuildEnvironment env)
		{
			var result = (SourceTransferAction)MemberwiseClone();
			result.LocalDirectory = env.ExpandVariables(LocalDirectory);
			result.RemoteDirectory = env.ExpandVariables(RemoteDirectory);
			return result;
		}

		/// <summary>
		/// The upload as a synchronization request (Name: the local directory, Path: the remote
		/// one), with the variables expanded first when env is given.
		/// </summary>
		public QuickSyncRequest ToQuickSyncRequest(BuildEnvironment env)
		{
			var action = env == null ? this : ExpandVariables(env);
			return new QuickSyncRequest
			{
				Source = ProfileSource.c,
				Name = action.LocalDirectory,
				Path = action.RemoteDirectory,
				Outputs = action.FileMasks?.Select(m => new FileEntry3(m)).ToArray(),
				Inputs = action.IncludeSubdirectories && action.SelectedDirectories != null && action.SelectedDirectories.Count > 0 ? action.SelectedDirectories.Select(d => new FileEntry3(d)).ToArray() : null,
				Trigger = action.UsesLocalCache ? QuickSyncOverwriteTrigger.LocalCache : action.TransferNewFilesOnly ? QuickSyncOverwriteTrigger.Stat : QuickSyncOverwriteTrigger.Always,
			};
		}

		public override string ToString() => "Upload " + LocalDirectory + " to " + RemoteDirectory;
	}
}
