using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Asks the user which of several connected Android devices to use (AndroidLauncher). With
/// allowRemember, a check box lets the user keep the choice as the project's preferred device.
/// </summary>
internal class DeviceChooser : DpiAwareForm
{
	readonly ListBox lbDevices;
	readonly CheckBox cbRemember;

	DeviceChooser(List<AdbClient.Device> devices, bool allowRemember)
	{
		Text = "Select Android device";
		FormBorderStyle = FormBorderStyle.FixedDialog;
		StartPosition = FormStartPosition.CenterScreen;
		MinimizeBox = MaximizeBox = false;
		ClientSize = new Size(400, 250);

		lbDevices = new ListBox { Location = new Point(12, 12), Size = new Size(376, 160), IntegralHeight = false };
		foreach (var d in devices)
			lbDevices.Items.Add(d);
		lbDevices.SelectedIndex = 0;
		lbDevices.DoubleClick += (s, e) => { if (lbDevices.SelectedItem != null) DialogResult = DialogResult.OK; };

		cbRemember = new CheckBox { Text = "Always use this device for this project", Location = new Point(12, 182), AutoSize = true, Visible = allowRemember };

		var btnOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(232, 214), Size = new Size(75, 24) };
		var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(313, 214), Size = new Size(75, 24) };
		AcceptButton = btnOK;
		CancelButton = btnCancel;
		Controls.AddRange(new Control[] { lbDevices, cbRemember, btnOK, btnCancel });
	}

	/// <summary>
	/// The chosen device, or null when the user cancels; remember is set when the user asked to
	/// keep the choice.
	/// </summary>
	public static AdbClient.Device o(List<AdbClient.Device> devices, out bool remember, bool allowRemember)
	{
		using (var dlg = new DeviceChooser(devices, allowRemember))
		{
			remember = false;
			if (dlg.ShowDialogTracked() != DialogResult.OK)
				return null;
			remember = allowRemember && dlg.cbRemember.Checked;
			return dlg.lbDevices.SelectedItem as AdbClient.Device;
		}
	}
}
