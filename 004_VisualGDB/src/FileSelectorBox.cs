using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// A directory on the Android device, typed or picked in a browse of the device's file system
/// (the only connected device, else the one the user chooses); PathChanged follows the text.
/// </summary>
internal class FileSelectorBox : ControlBase2
{
	readonly TextBox txtPath;
	readonly Button btnBrowse;

	public event EventHandler PathChanged;

	public FileSelectorBox()
	{
		txtPath = new TextBox { Dock = DockStyle.Fill };
		btnBrowse = new Button { Text = "...", Dock = DockStyle.Right, Width = 27 };
		txtPath.TextChanged += (s, e) => PathChanged?.Invoke(this, e);
		btnBrowse.Click += OnBrowseClick;
		Controls.Add(txtPath);
		Controls.Add(btnBrowse);
		Size = new Size(200, 23);
	}

	protected override Control EditorControl => txtPath;

	public override string FilePath
	{
		get => txtPath.Text;
		set => txtPath.Text = value;
	}

	public string SelectorName
	{
		get => Name;
		set
		{
			txtPath.Name = value + "_txtPath";
			Name = value;
		}
	}

	void OnBrowseClick(object sender, EventArgs e)
	{
		try
		{
			AdbClient.DeviceSession session = AdbClient.DeviceSession.Open(null);
			if (session == null)
				return;
			string path = AppHost.BrowseFileOrFolderOnRemoteHost(new NameResolver(session.ExecuteShell), false, txtPath.Text, session.Serial, new RemoteCommandOptions());
			// A cancelled browse keeps the old path.
			if (path != null)
				txtPath.Text = path;
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception ex)
		{
			Dialogs2.ReportException(ex);
		}
	}
}
