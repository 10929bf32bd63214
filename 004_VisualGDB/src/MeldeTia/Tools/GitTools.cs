using System.IO;
using Dravidor.GUI.Portable.Services;

namespace MeldeTia.Tools
{
	/// <summary>
	/// Finds the git executable for the wizards' tool checks: the location the user chose before,
	/// else git on the search path; the interactive form asks the user to browse for it when none is
	/// found and remembers the choice.
	/// </summary>
	public static class GitTools
	{
		public enum GitToolKind
		{
			Autodetect,
			Interactive,
		}

		/// <summary>
		/// The full path of git, or null when it was not found (or the user cancelled the browse).
		/// </summary>
		public static string LocateGit(GitToolKind kind)
		{
			var tools = AppHost.ActionRunner.Settings.Common.Tools;
			if (!string.IsNullOrEmpty(tools.GitLocation) && File.Exists(tools.GitLocation))
				return tools.GitLocation;

			string found = AppHost.ShellEnvironment.FindExecutable("git");
			if (found != null || kind != GitToolKind.Interactive)
				return found;

			string path = AppHost.GUIService.CommonDialogs.ShowFileDialog(new FileBrowseRequest(FileDialogType.Open, "Locate git", "git|git.exe"));
			if (path == null)
				return null;
			tools.GitLocation = path;
			AppHost.ActionRunner.Settings.Save();
			return path;
		}
	}
}
