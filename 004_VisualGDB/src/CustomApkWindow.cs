using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VisualGDB.Add_In;

/// <summary>
/// Debug a custom APK: the APK to deploy and start without an Android project, the folder of its
/// unstripped native libraries (one subfolder per ABI) and how it is started. The saved presets
/// (AndroidQuickDebugPreset.Manager, newest first) are offered for the APK field; choosing an APK
/// that has one fills the rest from it. The preset is saved for next time when the user asks.
/// </summary>
internal class CustomApkWindow : DpiAwareForm
{
	readonly ComboBox _APKFile = new ComboBox { Dock = DockStyle.Fill };
	readonly TextBox _LibraryDirectory = new TextBox { Dock = DockStyle.Fill };
	readonly TextBox _StartupActivity = new TextBox { Dock = DockStyle.Fill };
	readonly TextBox _AMStartParameters = new TextBox { Dock = DockStyle.Fill };
	readonly CheckBox _DebugStartup = new CheckBox { Text = "Debug the startup code (the app waits for the debugger)", AutoSize = true };
	readonly CheckBox _SkipDeployment = new CheckBox { Text = "The APK is already installed: do not deploy it", AutoSize = true };
	readonly CheckBox _SavePreset = new CheckBox { Text = "Remember these settings for this APK", AutoSize = true, Checked = true };
	AndroidQuickDebugPreset _Preset;

	public CustomApkWindow()
	{
		Text = "Debug a custom APK";
		StartPosition = FormStartPosition.CenterScreen;
		MinimizeBox = MaximizeBox = false;
		ClientSize = new System.Drawing.Size(560, 250);

		_APKFile.Items.AddRange(AndroidQuickDebugPreset.Manager.LoadAll().Select(p => (object)p.APKFile).Where(f => f != null).Distinct().ToArray());
		_APKFile.SelectedIndexChanged += (s, e) => LoadPresetFor(_APKFile.Text);

		var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, AutoSize = true };
		table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		AddRow(table, "APK file:", _APKFile, BrowseButton(() => BrowseAPK()));
		AddRow(table, "Native libraries:", _LibraryDirectory, BrowseButton(() => BrowseFolder(_LibraryDirectory)));
		AddRow(table, "Startup activity:", _StartupActivity, null);
		AddRow(table, "'am start' parameters:", _AMStartParameters, null);
		foreach (var cb in new[] { _DebugStartup, _SkipDeployment, _SavePreset })
		{
			table.Controls.Add(cb);
			table.SetColumnSpan(cb, 3);
		}

		var ok = new Button { Text = "Debug", DialogResult = DialogResult.OK };
		var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
		var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom, AutoSize = true };
		buttons.Controls.Add(cancel);
		buttons.Controls.Add(ok);

		var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
		panel.Controls.Add(table);
		panel.Controls.Add(buttons);
		Controls.Add(panel);
		AcceptButton = ok;
		CancelButton = cancel;

		FormClosing += (s, e) =>
		{
			if (DialogResult == DialogResult.OK && !File.Exists(_APKFile.Text))
			{
				Dialogs2.ShowError("Please select an existing APK file.");
				e.Cancel = true;
			}
		};

		if (_APKFile.Items.Count > 0)
			_APKFile.SelectedIndex = 0;
	}

	static Button BrowseButton(Action onClick)
	{
		var button = new Button { Text = "...", Width = 30 };
		button.Click += (s, e) => onClick();
		return button;
	}

	static void AddRow(TableLayoutPanel table, string label, Control field, Control button)
	{
		table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
		table.Controls.Add(field);
		if (button != null)
			table.Controls.Add(button);
		else
			table.Controls.Add(new Label { AutoSize = true });
	}

	void BrowseAPK()
	{
		using (var dlg = new OpenFileDialog { Filter = "Android packages|*.apk|All files|*.*", FileName = _APKFile.Text })
		{
			if (dlg.ShowDialog(this) != DialogResult.OK)
				return;
			_APKFile.Text = dlg.FileName;
			LoadPresetFor(dlg.FileName);
		}
	}

	static void BrowseFolder(TextBox box)
	{
		using (var dlg = new FolderBrowserDialog { SelectedPath = box.Text })
			if (dlg.ShowDialog() == DialogResult.OK)
				box.Text = dlg.SelectedPath;
	}

	/// <summary>
	/// Fills the fields from the preset saved for this APK (the Manager's key is the APK's name
	/// without extension); an APK without one keeps what is shown.
	/// </summary>
	void LoadPresetFor(string apkFile)
	{
		if (string.IsNullOrEmpty(apkFile))
			return;
		var preset = AndroidQuickDebugPreset.Manager.TryGetOverriddenObject(Path.GetFileNameWithoutExtension(apkFile));
		if (preset == null)
			return;
		_Preset = preset;
		_LibraryDirectory.Text = preset.LibraryDirectory;
		_StartupActivity.Text = preset.StartupActivity;
		_AMStartParameters.Text = preset.LaunchAMStartParameters;
		_DebugStartup.Checked = preset.DebugStartup;
		_SkipDeployment.Checked = preset.SkipDeployment;
	}

	/// <summary>
	/// The preset for the chosen APK, the saved one updated when there is one (so saving it again
	/// writes the same file, whose other settings stay); null when no APK is chosen.
	/// </summary>
	public AndroidQuickDebugPreset GetPreset()
	{
		string apk = _APKFile.Text?.Trim();
		if (string.IsNullOrEmpty(apk))
			return null;
		var preset = _Preset != null && string.Equals(_Preset.APKFile, apk, StringComparison.OrdinalIgnoreCase) ? _Preset : new AndroidQuickDebugPreset();
		preset.APKFile = apk;
		preset.LibraryDirectory = _LibraryDirectory.Text;
		preset.StartupActivity = _StartupActivity.Text;
		preset.LaunchAMStartParameters = _AMStartParameters.Text;
		preset.DebugStartup = _DebugStartup.Checked;
		preset.SkipDeployment = _SkipDeployment.Checked;
		return preset;
	}

	public bool ShouldSavePreset() => _SavePreset.Checked;
}
