/*
 * Lays out a three-row table: the local file row, the remote directory row, then a button row
 * spanning all three columns. Each "..." button fills its text box from a picker, and Cancel
 * closes the form through its DialogResult. OK and Enter both go through Accept, which keeps the
 * dialog open until the input passes its check.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

/// <summary>
/// Asks which local file to upload and the remote directory it goes to (typed, or picked in the
/// remote browse dialog through the shell). On OK, LocalPath and RemoteDirectory hold the two.
/// </summary>
public class UploadDialog : DpiAwareForm
{
	/// <summary>
	/// Used only to open the remote browse dialog.
	/// </summary>
	readonly NameResolver _Shell;
	readonly TextBox _Local = new TextBox { Dock = DockStyle.Fill };
	readonly TextBox _Remote = new TextBox { Dock = DockStyle.Fill };

	public UploadDialog(NameResolver shell)
	{
		_Shell = shell;
		Text = "Upload a file";
		ClientSize = new Size(520, 110);
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MinimizeBox = MaximizeBox = false;

		// The columns are an auto-sized label, a text box taking the rest of the width, and an
		// auto-sized browse button.
		var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 3, Padding = new Padding(6) };
		table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		var browseLocal = new Button { Text = "...", Width = 30 };
		browseLocal.Click += (s, e) => BrowseLocal();
		var browseRemote = new Button { Text = "...", Width = 30 };
		browseRemote.Click += (s, e) => BrowseRemote();
		table.Controls.Add(new Label { Text = "Local file:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
		table.Controls.Add(_Local, 1, 0);
		table.Controls.Add(browseLocal, 2, 0);
		table.Controls.Add(new Label { Text = "Remote directory:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
		table.Controls.Add(_Remote, 1, 1);
		table.Controls.Add(browseRemote, 2, 1);

		var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
		var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
		// No DialogResult is set here, so clicking OK does not close the form by itself; Accept
		// decides.
		var ok = new Button { Text = "OK" };
		ok.Click += (s, e) => Accept();
		// With right-to-left flow, the Cancel button added first ends up rightmost, with OK to its
		// left.
		buttons.Controls.Add(cancel);
		buttons.Controls.Add(ok);
		table.Controls.Add(buttons, 0, 2);
		table.SetColumnSpan(buttons, 3);
		Controls.Add(table);
		AcceptButton = ok;
		CancelButton = cancel;
	}

	public string LocalPath
	{
		get => _Local.Text;
		set => _Local.Text = value ?? "";
	}

	public string RemoteDirectory
	{
		get => _Remote.Text;
		set => _Remote.Text = value ?? "";
	}

	void BrowseLocal()
	{
		// The picker opens at the current path and will not accept a file that does not exist.
		using (var dlg = new OpenFileDialog { FileName = LocalPath, CheckFileExists = true })
			if (dlg.ShowDialog(this) == DialogResult.OK)
				LocalPath = dlg.FileName;
	}

	void BrowseRemote()
	{
		var dialog = new RemoteBrowseDialog(_Shell, null, "Select the target directory", RemoteDirectory, null, null, true);
		// Only an explicit true takes the selected path; false or null leaves the text box as it
		// was.
		if (dialog.ShowDialog() == true)
			RemoteDirectory = dialog.SelectedPath;
	}

	/// <summary>
	/// Closes with OK only once an existing local file and a remote directory are given.
	/// </summary>
	void Accept()
	{
		// A remote directory of only spaces counts as missing.
		if (!File.Exists(LocalPath) || RemoteDirectory.Trim() == "")
		{
			MessageBox.Show(this, "Please specify an existing local file and the remote directory.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			return;
		}
		DialogResult = DialogResult.OK;
	}
}
