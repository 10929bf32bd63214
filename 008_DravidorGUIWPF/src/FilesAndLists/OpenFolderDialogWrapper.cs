using System;
using System.IO;
using System.Windows.Forms;

namespace Dravidor.GUI.WPF.FilesAndLists
{
	/// <summary>
	/// Shows the standard folder picker owned by a native window handle.
	/// </summary>
	public static class OpenFolderDialogWrapper
	{
		class OwnerWindow : IWin32Window
		{
			public IntPtr Handle { get; set; }
		}

		/// <summary>
		/// Returns the chosen folder, or null when the picker is cancelled. An initial folder that
		/// does not exist is ignored.
		/// </summary>
		public static string BrowseForFolder(IntPtr ownerHandle, string title, string initialFolder)
		{
			using (var dlg = new FolderBrowserDialog { Description = title, ShowNewFolderButton = true })
			{
				if (!string.IsNullOrEmpty(initialFolder) && Directory.Exists(initialFolder))
					dlg.SelectedPath = initialFolder;
				var result = ownerHandle != IntPtr.Zero ? dlg.ShowDialog(new OwnerWindow { Handle = ownerHandle }) : dlg.ShowDialog();
				return result == DialogResult.OK ? dlg.SelectedPath : null;
			}
		}
	}
}
