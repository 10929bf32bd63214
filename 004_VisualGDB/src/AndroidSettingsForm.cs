/*
 * Builds one table row per tool folder, each with a label, a text box and a browse button, filled
 * from the current settings. Edits stay in the boxes until the form closes with OK; then all four
 * paths are written back and saved together.
 */
using System;
using System.Windows.Forms;

/// <summary>
/// Lets the user set where the Android tools are (the SDK, NDK, JDK and Ant folders of the
/// Android settings): the Android settings command, and a launch that finds them missing
/// (AndroidLauncher); closing it with OK saves the settings.
/// </summary>
internal class AndroidSettingsForm : DpiAwareForm
{
	/// <summary>
	/// AddRow in the constructor fills each box from one settings path, and only OnFormClosed reads
	/// the boxes back.
	/// </summary>
	readonly TextBox _SDK = new TextBox(), _NDK = new TextBox(), _JDK = new TextBox(), _Ant = new TextBox();

	public AndroidSettingsForm()
	{
		var tools = AppHost.ActionRunner.Settings.Android.Tools;
		Text = "Android tool locations";
		StartPosition = FormStartPosition.CenterScreen;
		MinimizeBox = MaximizeBox = false;
		ClientSize = new System.Drawing.Size(520, 190);

		var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Padding = new Padding(8) };
		table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		AddRow(table, "Android SDK:", _SDK, tools.SDKPath);
		AddRow(table, "Android NDK:", _NDK, tools.NDKPath);
		AddRow(table, "Java JDK:", _JDK, tools.JDKPath);
		AddRow(table, "Apache Ant:", _Ant, tools.ANTPath);

		var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
		var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
		var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom, AutoSize = true };
		buttons.Controls.Add(cancel);
		buttons.Controls.Add(ok);
		Controls.Add(table);
		Controls.Add(buttons);
		AcceptButton = ok;
		CancelButton = cancel;
	}

	static void AddRow(TableLayoutPanel table, string label, TextBox box, string value)
	{
		// A null path shows as an empty box, so closing with OK stores an empty string rather than
		// null.
		box.Text = value ?? "";
		box.Dock = DockStyle.Fill;
		var browse = new Button { Text = "...", Width = 30 };
		browse.Click += (s, e) =>
		{
			using (var dlg = new FolderBrowserDialog { SelectedPath = box.Text, Description = label.TrimEnd(':') })
				if (dlg.ShowDialog() == DialogResult.OK)
					box.Text = dlg.SelectedPath;
		};
		// With three columns, the table fills cells in the order controls are added, so the label,
		// box and button form one row.
		table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
		table.Controls.Add(box);
		table.Controls.Add(browse);
	}

	protected override void OnFormClosed(FormClosedEventArgs e)
	{
		base.OnFormClosed(e);
		// Cancel or any other way of closing the form leaves the settings unchanged.
		if (DialogResult != DialogResult.OK)
			return;
		var settings = AppHost.ActionRunner.Settings;
		settings.Android.Tools.SDKPath = _SDK.Text;
		settings.Android.Tools.NDKPath = _NDK.Text;
		settings.Android.Tools.JDKPath = _JDK.Text;
		settings.Android.Tools.ANTPath = _Ant.Text;
		settings.Save();
	}
}
