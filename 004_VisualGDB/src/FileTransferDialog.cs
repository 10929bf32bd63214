using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Asks which remote file to download (typed, or picked in the remote browse dialog through the
/// shell, starting at the given remote directory) and the local directory it goes to. On OK,
/// RemotePath and BaseDirectory hold the two.
/// </summary>
public class FileTransferDialog : DpiAwareForm
{
	readonly NameResolver _Shell;
	readonly string _InitialDirectory;
	readonly bool _SelectFolder;
	readonly TextBox _Remote = new TextBox { Dock = DockStyle.Fill };
	readonly TextBox _Local = new TextBox { Dock = DockStyle.Fill };

	public FileTransferDialog(NameResolver shell, string initialDirectory, bool selectFolder)
	{
		_Shell = shell;
		_InitialDirectory = initialDirectory;
		_SelectFolder = selectFolder;
		Text = "Download a file";
		ClientSize = new Size(520, 110);
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MinimizeBox = MaximizeBox = false;

		var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 3, Padding = new Padding(6) };
		table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		var browseRemote = new Button { Text = "...", Width = 30 };
		browseRemote.Click += (s, e) => BrowseRemote();
		var browseLocal = new Button { Text = "...", Width = 30 };
		browseLocal.Click += (s, e) => BrowseLocal();
		table.Controls.Add(new Label { Text = "Remote file:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
		table.Controls.Add(_Remote, 1, 0);
		table.Controls.Add(browseRemote, 2, 0);
		table.Controls.Add(new Label { Text = "Local directory:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
		table.Controls.Add(_Local, 1, 1);
		table.Controls.Add(browseLocal, 2, 1);

		var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
		var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
		var ok = new Button { Text = "OK" };
		ok.Click += (s, e) => Accept();
		buttons.Controls.Add(cancel);
		buttons.Controls.Add(ok);
		table.Controls.Add(buttons, 0, 2);
		table.SetColumnSpan(buttons, 3);
		Controls.Add(table);
		AcceptButton = ok;
		CancelButton = cancel;
	}

	public string RemotePath
	{
		get => _Remote.Text;
		set => _Remote.Text = value ?? "";
	}

	public string BaseDirectory
	{
		get => _Local.Text;
		set => _Local.Text = value ?? "";
	}

	void BrowseRemote()
	{
		var dialog = new RemoteBrowseDialog(_Shell, null, "Select a file to download", _InitialDirectory, RemotePath, null, _SelectFolder);
		if (dialog.ShowDialog() == true)
			RemotePath = dialog.SelectedPath;
	}

	void BrowseLocal()
	{
		using (var dlg = new FolderBrowserDialog { SelectedPath = BaseDirectory })
			if (dlg.ShowDialog(this) == DialogResult.OK)
				BaseDirectory = dlg.SelectedPath;
	}

	/// <summary>
	/// Closes with OK only once both paths are given.
	/// </summary>
	void Accept()
	{
		if (RemotePath.Trim() == "" || BaseDirectory.Trim() == "")
		{
			MessageBox.Show(this, "Please specify the remote file and the local directory.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			return;
		}
		DialogResult = DialogResult.OK;
	}
}
