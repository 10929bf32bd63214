using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// Lets the user pick the APK to install and debug when the project's binary directory holds
/// several and none of them is the obvious one (AndroidLauncher): the files are listed by name,
/// the first one selected.
/// </summary>
internal class SelectApkForm : Form
{
	readonly ListBox _Files = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
	readonly List<string> _Paths;

	SelectApkForm(List<string> apkFiles)
	{
		_Paths = apkFiles;
		Text = "Select APK file";
		StartPosition = FormStartPosition.CenterScreen;
		MinimizeBox = MaximizeBox = false;
		ClientSize = new System.Drawing.Size(450, 250);

		_Files.Items.AddRange(apkFiles.Select(f => (object)Path.GetFileName(f)).ToArray());
		if (_Files.Items.Count > 0)
			_Files.SelectedIndex = 0;
		_Files.DoubleClick += (s, e) => { if (_Files.SelectedIndex >= 0) DialogResult = DialogResult.OK; };

		var prompt = new Label { Text = "Several APK files were found. Select the one to install and debug:", Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 0, 0, 5) };
		var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
		var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
		var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom, AutoSize = true };
		buttons.Controls.Add(cancel);
		buttons.Controls.Add(ok);

		var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
		panel.Controls.Add(_Files);
		panel.Controls.Add(buttons);
		panel.Controls.Add(prompt);
		Controls.Add(panel);
		AcceptButton = ok;
		CancelButton = cancel;
	}

	/// <summary>
	/// The full path of the chosen APK; null when the user cancels.
	/// </summary>
	public static string SelectApk(List<string> apkFiles)
	{
		using (var form = new SelectApkForm(apkFiles))
		{
			if (form.ShowDialog() != DialogResult.OK || form._Files.SelectedIndex < 0)
				return null;
			return form._Paths[form._Files.SelectedIndex];
		}
	}
}
