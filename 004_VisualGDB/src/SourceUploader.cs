using System.Collections.Generic;
using ManagedLibSSH2.QuickSync;
using VisualGDB.Backend.Subsystems.Project;
using ZalmeZa.Building;

/// <summary>
/// Uploads a remote project's sources to the machines that build it, as its settings say: the
/// Linux project's main source transfer, then the synchronized directories that are uploaded at
/// build time, each through the command runner of its host (the build host where the transfer
/// names none). The output of the context gets the summary of each upload.
/// </summary>
internal class SourceUploader
{
	readonly PathSegments _Context;

	public SourceUploader(PathSegments context)
	{
		_Context = context;
	}

	/// <summary>
	/// Runs the uploads: with fullUpload every file is sent again, else the files that the record of
	/// earlier uploads does not show as sent and unchanged. filesTransferred tells whether any file
	/// was sent. A project whose sources are not uploaded sends nothing.
	/// </summary>
	public SyncTotals UploadSources(bool fullUpload, out bool filesTransferred)
	{
		var transfers = new List<VisualGDBProjectHelpers.SourceTransferAction>();
		var project = _Context.Configuration.Project as LinuxProjectSubsystemSettings;
		if (project?.MainSourceTransferCommand != null)
			transfers.Add(project.MainSourceTransferCommand);
		foreach (var dir in _Context.GetSynchronizedDirectories(DirectorySyncTriggers.Build))
			if (dir.TransferAction != null)
				transfers.Add(dir.TransferAction);

		SyncTotals totals = default(SyncTotals);
		foreach (var transfer in transfers)
		{
			var action = transfer.ExpandVariables(_Context.BuildEnv);
			var host = _Context.GetCommandRunner(ZalmeZa.Commands.RemoteHostSettings.IsValid(action.RemoteHost) ? action.RemoteHost : _Context.BuildHost, false);
			_Context.Output?.LogMessage(action.ToString(), OutputLineType.Info, null);
			var result = host.SyncDirectoriesReported(new QuickSyncRequest[] { action.ToQuickSyncRequest(null) }, _Context.Output, _Context.VolatileCache, fullUpload ? DownloadOptions.g.b : DownloadOptions.g.c);
			_Context.Output?.LogMessage(result.ToString(), OutputLineType.Info, null);
			totals = SyncTotals.k(totals, result.Totals);
		}

		filesTransferred = totals.FilesTransferred > 0;
		return totals;
	}
}
