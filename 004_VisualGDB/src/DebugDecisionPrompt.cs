using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// Asks what to do when the app to debug is already running on the device (AndroidLauncher):
/// restart it under the debugger (Retry) or attach to the running instance (Ignore), to its main
/// process or to one of its service processes; Cancel abandons the launch. The choice can be
/// remembered in the project's settings.
/// </summary>
internal class DebugDecisionPrompt : Form
{
	const string MainProcessEntry = "(main process)";

	readonly CheckBox _Remember = new CheckBox { Text = "Remember my decision", AutoSize = true };
	readonly ComboBox _Process = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 250 };

	DebugDecisionPrompt(string packageName, bool debugServerRunning, List<AdbClient.ProcessRecord> serviceProcesses)
	{
		Text = "App already running";
		FormBorderStyle = FormBorderStyle.FixedDialog;
		StartPosition = FormStartPosition.CenterScreen;
		MinimizeBox = MaximizeBox = false;
		AutoSize = true;
		AutoSizeMode = AutoSizeMode.GrowAndShrink;

		string message = packageName + " is already running on the device. Do you want to restart it under the debugger, or attach to the running instance?";
		if (debugServerRunning)
			message += "\r\nAnother native debug session is in progress; restarting the app will end it.";

		_Process.Items.Add(MainProcessEntry);
		foreach (var service in serviceProcesses ?? new List<AdbClient.ProcessRecord>())
			_Process.Items.Add(service.Raw);
		_Process.SelectedIndex = 0;

		var restart = new Button { Text = "Restart", DialogResult = DialogResult.Retry, AutoSize = true };
		var attach = new Button { Text = "Attach", DialogResult = DialogResult.Ignore, AutoSize = true };
		var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
		var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
		buttons.Controls.AddRange(new Control[] { cancel, attach, restart });

		var attachTo = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
		attachTo.Controls.Add(new Label { Text = "Attach to:", AutoSize = true, Anchor = AnchorStyles.Left });
		attachTo.Controls.Add(_Process);

		var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Padding = new Padding(10), Dock = DockStyle.Fill };
		layout.Controls.Add(new Label { Text = message, AutoSize = true, MaximumSize = new System.Drawing.Size(450, 0) });
		layout.Controls.Add(attachTo);
		layout.Controls.Add(_Remember);
		layout.Controls.Add(buttons);
		Controls.Add(layout);
		AcceptButton = restart;
		CancelButton = cancel;
	}

	/// <summary>
	/// Retry (restart), Ignore (attach) or Cancel; serviceProcessName is the service process to
	/// attach to, null for the main process.
	/// </summary>
	public static DialogResult Ask(string packageName, bool debugServerRunning, out bool rememberDecision, List<AdbClient.ProcessRecord> serviceProcesses, out string serviceProcessName)
	{
		using (var form = new DebugDecisionPrompt(packageName, debugServerRunning, serviceProcesses))
		{
			var result = form.ShowDialog();
			rememberDecision = form._Remember.Checked;
			serviceProcessName = form._Process.SelectedIndex > 0 ? (string)form._Process.SelectedItem : null;
			return result;
		}
	}
}
