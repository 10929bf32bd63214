using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

/// <summary>
/// Picks the Android device that a project prefers by its serial: the list holds the devices that
/// adb sees when it drops down, and any serial may be typed. An empty box prefers none (the launch
/// asks when several devices are connected).
/// </summary>
internal class DeviceSelector : UserControl
{
	readonly ComboBox cbDevice;

	public event EventHandler SelectedDeviceChanged;

	public DeviceSelector()
	{
		cbDevice = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDown };
		cbDevice.DropDown += (s, e) => ListDevices();
		cbDevice.TextChanged += (s, e) => SelectedDeviceChanged?.Invoke(this, e);
		Controls.Add(cbDevice);
		Size = new Size(200, 21);
	}

	[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public string PreferredDeviceName
	{
		get
		{
			string serial = cbDevice.Text.Trim();
			return serial.Length == 0 ? null : serial;
		}
		set => cbDevice.Text = value ?? "";
	}

	/// <summary>
	/// A missing adb or a failed query leaves the list as it was: the serial can still be typed.
	/// </summary>
	void ListDevices()
	{
		try
		{
			string adbPath = SdkTools.AdbPath;
			if (!File.Exists(adbPath))
				return;
			var devices = new AdbClient(adbPath, null).GetDevices();
			if (devices == null)
				return;
			string text = cbDevice.Text;
			cbDevice.Items.Clear();
			foreach (var device in devices)
				cbDevice.Items.Add(device.Serial);
			cbDevice.Text = text;
		}
		catch
		{
		}
	}
}
