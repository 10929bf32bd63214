using Dravidor.GUI.WPF.FilesAndLists;
using System;
using VisualGDBProjectHelpers;

namespace VisualGDB.WPF.Wizards.PathRepair
{
	/// <summary>
	/// Makes a path mapping rule for sources that the session could not find locally.
	/// </summary>
	public static class PathRepairWizard
	{
		/// <summary>
		/// For a file that the session downloaded from the target (its remote path): the user picks
		/// the local directory that holds the files of the file's remote directory, and the result is
		/// the rule that maps one to the other; null when the user cancels.
		/// </summary>
		public static SourceDirMappingEntry RunForAutoDownloadedFile(GdbCompletionHost host, string remotePath)
		{
			if (string.IsNullOrEmpty(remotePath))
				return null;
			string remoteDir = remotePath.Replace('\\', '/');
			int slash = remoteDir.LastIndexOf('/');
			remoteDir = slash > 0 ? remoteDir.Substring(0, slash) : "/";
			string initialFolder = ((ProjectContext4)host?.Context)?.ProjectDirectory;
			string localDir = OpenFolderDialogWrapper.BrowseForFolder(IntPtr.Zero, "Select the local directory that holds the files of " + remoteDir, initialFolder);
			if (localDir == null)
				return null;
			return new SourceDirMappingEntry { LocalDir = localDir, RemoteDir = remoteDir, Source = SourceDirMappingEntry.MappingSource.User };
		}
	}
}
