using System;
using System.Windows.Forms;
using SmarTTY.GUI.Backend;

namespace DravidorWindowsIntegration
{
	/// <summary>
	/// Picks a remote file to download and the local directory to download it to.
	/// </summary>
	public class LinuxFileSelectionForm : RemoteFileDialog
	{
		readonly TextBox _LocalDir = new TextBox { Width = 300 };
		readonly CheckBox _OpenAfterDownload = new CheckBox { Text = "Open after download", AutoSize = true };

		public LinuxFileSelectionForm(Func<string, string, SSHAsyncCommand> executeCommand, string initialDir, bool download)
		{
			Text = download ? "Download a file" : "Select a remote file";
			SetCommandExecutor(new AsyncCommandFactory(executeCommand));
			SetInitialDirectory(initialDir);
			var browse = new Button { Text = "...", Width = 30 };
			browse.Click += (s, e) =>
			{
				using (var dlg = new FolderBrowserDialog { SelectedPath = _LocalDir.Text })
					if (dlg.ShowDialog() == DialogResult.OK)
						_LocalDir.Text = dlg.SelectedPath;
			};
			Buttons.Controls.Add(_OpenAfterDownload);
			Buttons.Controls.Add(browse);
			Buttons.Controls.Add(_LocalDir);
			Buttons.Controls.Add(new Label { Text = "Save to:", AutoSize = true });
		}

		public string FileName => SelectedPath;

		public string LocalDirectory
		{
			get => _LocalDir.Text;
			set => _LocalDir.Text = value ?? "";
		}

		public bool OpenFileAfterDownload
		{
			get => _OpenAfterDownload.Checked;
			set => _OpenAfterDownload.Checked = value;
		}

		protected override bool OnAccepting()
		{
			if (System.IO.Directory.Exists(LocalDirectory))
				return true;
			MessageBox.Show("Please select an existing local directory.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			return false;
		}
	}

	/// <summary>
	/// Picks a local file to upload and the remote directory to upload it to.
	/// </summary>
	public class SimpleLinuxFileSelectionDialog : RemoteFileDialog
	{
		readonly TextBox _LocalFile = new TextBox { Width = 300 };

		public SimpleLinuxFileSelectionDialog(Func<string, string, SSHAsyncCommand> executeCommand)
		{
			Text = "Upload a file";
			SelectDirectories = true;
			SetCommandExecutor(new AsyncCommandFactory(executeCommand));
			var browse = new Button { Text = "...", Width = 30 };
			browse.Click += (s, e) =>
			{
				using (var dlg = new OpenFileDialog())
					if (dlg.ShowDialog() == DialogResult.OK)
						_LocalFile.Text = dlg.FileName;
			};
			Buttons.Controls.Add(browse);
			Buttons.Controls.Add(_LocalFile);
			Buttons.Controls.Add(new Label { Text = "File to upload:", AutoSize = true });
		}

		public string InitialLocation
		{
			get => SelectedPath;
			set => SetInitialDirectory(value);
		}

		public string SelectedFile => _LocalFile.Text;
		public string SelectedLinuxDir => SelectedPath;

		protected override bool OnAccepting()
		{
			if (System.IO.File.Exists(SelectedFile))
				return true;
			MessageBox.Show("Please select an existing local file.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			return false;
		}
	}
}
