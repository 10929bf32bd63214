using System.Windows.Forms;
using ZalmeZa.Commands;

/// <summary>
/// Asks for the CMake executable of a new project: a path, or empty to detect CMake on the
/// build machine. Browse picks the file on the build machine (a remote host when one is given,
/// else this computer).
/// </summary>
class CMakeSettingsDialog : Form
{
	readonly TextBox _Path = new TextBox { Dock = DockStyle.Fill };
	readonly RemoteHostSettings _Host;

	public CMakeSettingsDialog(RemoteHostSettings host)
	{
		_Host = host;
		Text = "CMake Settings";
		FormBorderStyle = FormBorderStyle.FixedDialog;
		StartPosition = FormStartPosition.CenterScreen;
		MinimizeBox = MaximizeBox = false;
		Width = 520;
		Height = 160;
		Padding = new Padding(8);

		var browse = new Button { Text = "Browse...", Dock = DockStyle.Right };
		browse.Click += (s, e) => Browse();
		var line = new Panel { Dock = DockStyle.Top, Height = 26 };
		line.Controls.Add(_Path);
		line.Controls.Add(browse);

		var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
		var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
		var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 34 };
		buttons.Controls.Add(cancel);
		buttons.Controls.Add(ok);

		Controls.Add(line);
		Controls.Add(new Label { Text = "CMake executable (leave empty to detect it automatically):", Dock = DockStyle.Top, Height = 24 });
		Controls.Add(buttons);
		AcceptButton = ok;
		CancelButton = cancel;
	}

	/// <summary>
	/// The path entered; null when the box is empty.
	/// </summary>
	public string CMakePath
	{
		get => string.IsNullOrWhiteSpace(_Path.Text) ? null : _Path.Text.Trim();
		set => _Path.Text = value ?? "";
	}

	public DialogResult ShowSettingsDialog() => ShowDialog();

	void Browse()
	{
		if (RemoteHostSettings.IsValid(_Host))
		{
			var runner = AppHost.ActionRunner.Connections.Connect(_Host, ConnectionMode.Command, null);
			var dlg = new RemoteBrowseDialog(runner, "Locate CMake", null, CMakePath, "cmake|cmake", false);
			if (dlg.ShowDialog() == true)
				CMakePath = dlg.SelectedPath;
		}
		else
		{
			using (var dlg = new OpenFileDialog { Title = "Locate CMake", Filter = "cmake.exe|cmake.exe|All files|*.*" })
				if (dlg.ShowDialog(this) == DialogResult.OK)
					CMakePath = dlg.FileName;
		}
	}
}
