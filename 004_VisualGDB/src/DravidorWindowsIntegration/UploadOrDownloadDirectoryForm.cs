/*
 * A dialog that copies a whole directory tree between this computer and the remote machine, in the
 * direction that Upload picks. StartCopy reads the two path boxes and starts a background thread,
 * which walks the tree recursively through the SFTP calls on _Connection. The thread posts each
 * file name and a final result back to the form with BeginInvoke. Closing the form sets _Cancel,
 * which the copy loops check before each entry.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ManagedLibSSH2;

namespace DravidorWindowsIntegration
{
	/// <summary>
	/// Copies a whole directory tree between this computer and the remote machine over SFTP;
	/// the copy runs in the background while the form shows its progress.
	/// </summary>
	public class UploadOrDownloadDirectoryForm : Form
	{
		/// <summary>
		/// The worker thread uses this connection for all remote directory creation, listing and
		/// file streams.
		/// </summary>
		readonly SshConnectionInfo _Connection;
		public readonly bool Upload;
		readonly TextBox _Local = new TextBox { Dock = DockStyle.Fill };
		readonly TextBox _Remote = new TextBox { Dock = DockStyle.Fill };
		readonly Label _Status = new Label { Dock = DockStyle.Fill, AutoEllipsis = true };
		readonly Button _Start = new Button { Text = "Start", AutoSize = true };
		/// <summary>
		/// Written by the UI thread in OnFormClosing and read by the worker. It is checked only
		/// before each entry, so a file already being copied finishes first, and the count so far
		/// is returned.
		/// </summary>
		volatile bool _Cancel;
		Thread _Thread;

		public UploadOrDownloadDirectoryForm(SshConnectionInfo connection, bool upload)
		{
			_Connection = connection;
			Upload = upload;
			Text = upload ? "Upload a directory" : "Download a directory";
			ClientSize = new Size(520, 130);
			StartPosition = FormStartPosition.CenterParent;
			// Column 0 holds labels, column 1 the stretching text boxes and column 2 the buttons.
			// Row 2 is the status line across all columns, and row 3 holds Start on the right.
			var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 4, Padding = new Padding(6) };
			table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
			table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
			var browse = new Button { Text = "...", Width = 30 };
			browse.Click += (s, e) =>
			{
				// The folder dialog opens at whatever local path is typed, and the path is
				// replaced only on OK.
				using (var dlg = new FolderBrowserDialog { SelectedPath = _Local.Text })
					if (dlg.ShowDialog() == DialogResult.OK)
						_Local.Text = dlg.SelectedPath;
			};
			table.Controls.Add(new Label { Text = "Local directory:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
			table.Controls.Add(_Local, 1, 0);
			table.Controls.Add(browse, 2, 0);
			table.Controls.Add(new Label { Text = "Remote directory:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
			table.Controls.Add(_Remote, 1, 1);
			table.Controls.Add(_Status, 0, 2);
			table.SetColumnSpan(_Status, 3);
			table.Controls.Add(_Start, 2, 3);
			Controls.Add(table);
			_Start.Click += (s, e) => StartCopy();
		}

		public string LocalDirectoryName
		{
			get => _Local.Text;
			// Null is stored as an empty string, and StartCopy refuses to start on an empty path.
			set => _Local.Text = value ?? "";
		}

		public string LinuxDirectoryName
		{
			get => _Remote.Text;
			set => _Remote.Text = value ?? "";
		}

		void StartCopy()
		{
			// A trailing slash is dropped so joins give single slashes, e.g. "/home/u/" becomes
			// "/home/u". A remote path of just "/" becomes empty and is refused.
			string local = LocalDirectoryName, remote = LinuxDirectoryName.TrimEnd('/');
			if (local == "" || remote == "")
				return;
			// Start stays disabled until the worker re-enables it, so the button cannot start a
			// second copy while one runs.
			_Start.Enabled = false;
			_Thread = new Thread(() =>
			{
				string result;
				try
				{
					// Any exception ends the whole copy with a "Failed:" status. Files copied
					// before it stay where they are.
					int files = Upload ? UploadTree(local, remote) : DownloadTree(remote, local);
					result = string.Format("Done: {0} files copied.", files);
				}
				catch (Exception ex)
				{
					result = "Failed: " + ex.Message;
				}
				ReportStatus(result);
				BeginInvoke(new Action(() => _Start.Enabled = true));
			}) { IsBackground = true };
			_Thread.Start();
		}

		void ReportStatus(string text)
		{
			// BeginInvoke queues the update on the UI thread without making the worker wait for
			// it.
			if (!IsDisposed)
				BeginInvoke(new Action(() => _Status.Text = text));
		}

		/// <summary>
		/// The local directory goes into the remote one under its own name.
		/// </summary>
		int UploadTree(string localDir, string remoteParent)
		{
			// The directory's own name comes from the local path after trimming separators. For
			// example, "C:\work\proj\" into "/home/u" gives "/home/u/proj".
			string remoteDir = remoteParent + "/" + Path.GetFileName(localDir.TrimEnd('\\', '/'));
			var connection = _Connection;
			// The remote directory is created before its files, and passing remoteDir as the
			// parent makes subdirectories nest inside it.
			connection.CreateDirectory(remoteDir);
			int count = 0;
			foreach (var file in Directory.GetFiles(localDir))
			{
				if (_Cancel)
					return count;
				string remoteFile = remoteDir + "/" + Path.GetFileName(file);
				ReportStatus(remoteFile);
				// The transfer stream is given the local file's length and its last write time in
				// UTC.
				using (var source = File.OpenRead(file))
				using (var dest = connection.CreateFileTransferStream(remoteFile, source.Length, File.GetLastWriteTimeUtc(file), null))
					source.CopyTo(dest);
				// Only files are counted; subdirectory counts are added by the recursion below,
				// after all files of this level.
				count++;
			}
			foreach (var dir in Directory.GetDirectories(localDir))
				count += UploadTree(dir, remoteDir);
			return count;
		}

		/// <summary>
		/// The remote directory goes into the local one under its own name.
		/// </summary>
		int DownloadTree(string remoteDir, string localParent)
		{
			// The last component of the remote path names the new local directory, e.g.
			// "/home/u/logs" into "D:\copy" gives "D:\copy\logs".
			string localDir = Path.Combine(localParent, UnixPath.GetFileName(remoteDir));
			Directory.CreateDirectory(localDir);
			int count = 0;
			foreach (var entry in _Connection.ListDirectory(remoteDir))
			{
				if (_Cancel)
					return count;
				// The listing can include the "." and ".." entries, and descending into them would
				// loop over the same directories again.
				if (entry.Name == "." || entry.Name == "..")
					continue;
				// Entries that are neither directories nor regular files are skipped and not
				// counted.
				if (entry.IsDirectory)
					count += DownloadTree(entry.FullName, localDir);
				else if (entry.IsRegularFile)
				{
					ReportStatus(entry.FullName);
					using (var source = _Connection.OpenSFTPStream(entry.FullName))
					using (var dest = File.Create(Path.Combine(localDir, entry.Name)))
						source.CopyTo(dest);
					count++;
				}
			}
			return count;
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			// The flag is set before closing goes on, and closing does not wait for the worker
			// thread to stop.
			_Cancel = true;
			base.OnFormClosing(e);
		}
	}
}
