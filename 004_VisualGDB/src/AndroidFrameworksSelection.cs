using System.Linq;
using System.Windows.Forms;
using VisualGDB.Android.Frameworks;

/// <summary>
/// The folder of the Android frameworks (the Android settings' FrameworksDir) and the frameworks
/// found in it (AndroidFrameworkCatalog): the Android menu's frameworks command, and the Android
/// project wizard's page when no folder is set yet. Closing it with OK saves the folder.
/// </summary>
internal class AndroidFrameworksSelection : DpiAwareForm
{
	readonly TextBox _Directory = new TextBox { Dock = DockStyle.Fill };
	readonly ListView _Frameworks = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };

	/// <summary>
	/// frameworksDirectory is the folder shown first; null shows the one in the settings.
	/// </summary>
	public AndroidFrameworksSelection(string frameworksDirectory = null)
	{
		Text = "Android frameworks";
		StartPosition = FormStartPosition.CenterScreen;
		MinimizeBox = MaximizeBox = false;
		ClientSize = new System.Drawing.Size(520, 300);

		_Frameworks.Columns.Add("Framework", 300);
		_Frameworks.Columns.Add("Samples", 100);

		var browse = new Button { Text = "...", Width = 30, Dock = DockStyle.Right };
		browse.Click += (s, e) =>
		{
			using (var dlg = new FolderBrowserDialog { SelectedPath = _Directory.Text, Description = "Android frameworks folder" })
				if (dlg.ShowDialog() == DialogResult.OK)
					_Directory.Text = dlg.SelectedPath;
		};
		var folderRow = new Panel { Dock = DockStyle.Top, Height = 26 };
		folderRow.Controls.Add(_Directory);
		folderRow.Controls.Add(browse);
		folderRow.Controls.Add(new Label { Text = "Frameworks folder:", AutoSize = true, Dock = DockStyle.Left, Padding = new Padding(0, 4, 5, 0) });

		var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
		var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
		var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom, AutoSize = true };
		buttons.Controls.Add(cancel);
		buttons.Controls.Add(ok);

		var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
		panel.Controls.Add(_Frameworks);
		panel.Controls.Add(folderRow);
		Controls.Add(panel);
		Controls.Add(buttons);
		AcceptButton = ok;
		CancelButton = cancel;

		_Directory.TextChanged += (s, e) => ListFrameworks();
		_Directory.Text = frameworksDirectory ?? AppHost.ActionRunner.Settings.Android.Integration.FrameworksDir ?? "";
	}

	/// <summary>
	/// The folder that the window shows (once closed with OK, the one saved in the settings).
	/// </summary>
	public string FrameworksDirectory => _Directory.Text;

	void ListFrameworks()
	{
		_Frameworks.Items.Clear();
		foreach (var framework in new AndroidFrameworkCatalog(_Directory.Text).GetFrameworks())
			_Frameworks.Items.Add(new ListViewItem(new[] { framework.UniqueID, (framework.Samples?.Length ?? 0).ToString() }));
	}

	protected override void OnFormClosed(FormClosedEventArgs e)
	{
		base.OnFormClosed(e);
		if (DialogResult != DialogResult.OK)
			return;
		AppHost.ActionRunner.Settings.Android.Integration.FrameworksDir = _Directory.Text;
		AppHost.ActionRunner.Settings.Save();
	}
}
