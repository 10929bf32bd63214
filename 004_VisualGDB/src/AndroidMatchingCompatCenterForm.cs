using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VisualGDB.Backend.Subsystems.Debugging;

/// <summary>
/// The device compatibility center (the Android menu's command; the launcher points the user here
/// when it cannot test a toolchain itself): for a device the user picks, the NDK toolchains of
/// its ABI with the recorded results of testing them on it (DeviceCache), and a test of the
/// checked ones (ToolchainTests) that records the linker breakpoint workaround that works.
/// </summary>
internal class AndroidMatchingCompatCenterForm : DpiAwareForm
{
	readonly ListView _Toolchains = new ListView { Dock = DockStyle.Fill, View = View.Details, CheckBoxes = true, FullRowSelect = true };
	readonly Label _DeviceLabel = new Label { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 0, 0, 5) };
	readonly Button _Test = new Button { Text = "Test selected", AutoSize = true };
	readonly Timer _Timer = new Timer { Interval = 200 };
	AdbClient.Device _Device;
	string _Abi, _SdkVersion;
	DeviceCache _Cache;
	ToolchainTests.ToolchainCheck _Check;

	public AndroidMatchingCompatCenterForm()
	{
		Text = "Android device compatibility center";
		StartPosition = FormStartPosition.CenterScreen;
		ClientSize = new System.Drawing.Size(600, 350);

		_Toolchains.Columns.Add("Toolchain", 220);
		_Toolchains.Columns.Add("Status", 140);
		_Toolchains.Columns.Add("Linker workaround", 200);

		var pick = new Button { Text = "Select device...", AutoSize = true };
		pick.Click += (s, e) => SelectDevice();
		_Test.Click += (s, e) => StartTest();
		_Test.Enabled = false;
		var close = new Button { Text = "Close", DialogResult = DialogResult.Cancel, AutoSize = true };
		var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom, AutoSize = true };
		buttons.Controls.Add(close);
		buttons.Controls.Add(_Test);
		buttons.Controls.Add(pick);

		var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
		panel.Controls.Add(_Toolchains);
		panel.Controls.Add(_DeviceLabel);
		Controls.Add(panel);
		Controls.Add(buttons);
		CancelButton = close;
		_DeviceLabel.Text = "No device selected";
		_Timer.Tick += (s, e) => UpdateTestState();
	}

	/// <summary>
	/// Lists the toolchains of the picked device's ABI, with what the device's cache says of each.
	/// </summary>
	void SelectDevice()
	{
		try
		{
			var device = AndroidLauncher.PickDevice(null, null);
			if (device == null)
				return;
			var adb = new AdbClient(SdkTools.AdbPath, null) { SelectedDevice = device };
			_Abi = adb.GetProp("ro.product.cpu.abi");
			_SdkVersion = adb.GetProp("ro.build.version.sdk");
			if (string.IsNullOrEmpty(_Abi) || string.IsNullOrEmpty(_SdkVersion))
				throw new Exception("Cannot read the ABI and Android version of " + device.DisplayName);
			_Device = device;
			_Cache = new DeviceCache(device.Serial, _Abi, _SdkVersion);
			_DeviceLabel.Text = string.Format("{0}: {1}, android-{2}", device.DisplayName, _Abi, _SdkVersion);

			_Toolchains.Items.Clear();
			foreach (string toolchain in new ToolchainIndex(AppHost.ActionRunner.Settings.Android.Tools.NDKPath).GetAbiToolchains(_Abi))
			{
				string name = Path.GetFileName(toolchain);
				var record = _Cache.GetToolchainRecord(name);
				var item = _Toolchains.Items.Add(name);
				item.SubItems.Add(record.Valid ? "Tested" : "Not tested");
				item.SubItems.Add(record.Valid ? record.SuggestedWorkaroundMode.ToString() : "");
			}
			_Test.Enabled = _Toolchains.Items.Count > 0;
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception ex)
		{
			Dialogs2.ShowException(ex);
		}
	}

	void StartTest()
	{
		string[] toolchains = _Toolchains.CheckedItems.Cast<ListViewItem>().Select(i => i.Text).ToArray();
		if (toolchains.Length == 0)
		{
			Dialogs2.ShowWarning("Please check the toolchains to test.");
			return;
		}

		var options = new ToolchainTests.ToolchainOptions
		{
			Device = _Device,
			Abi = _Abi,
			Platform = "android-" + _SdkVersion,
			NdkPlatform = "android-" + new AndroidPlatformCatalog().GetNdkVersion(int.Parse(_SdkVersion), true),
		};
		_Check = new ToolchainTests.ToolchainCheck(toolchains, false, options, _Cache);
		_Check.Start();
		_Test.Enabled = false;
		_Timer.Start();
	}

	/// <summary>
	/// Shows the state of each toolchain under test; once the test is over, the workaround that
	/// each test recorded.
	/// </summary>
	void UpdateTestState()
	{
		bool done = _Check.WaitForCompletion(0);
		foreach (var holder in _Check.Toolchains)
		{
			var item = _Toolchains.Items.Cast<ListViewItem>().FirstOrDefault(i => i.Text == holder.ToolchainName);
			if (item == null)
				continue;
			ToolchainTests.TestResult state;
			string activity;
			var record = holder.GetRecord(!done, out state, out activity);
			item.SubItems[1].Text = activity ?? state.ToString();
			if (done && record.Valid)
				item.SubItems[2].Text = record.SuggestedWorkaroundMode.ToString();
		}
		if (done)
		{
			_Timer.Stop();
			_Check = null;
			_Test.Enabled = true;
		}
	}

	protected override void OnFormClosing(FormClosingEventArgs e)
	{
		_Check?.Abort();
		_Timer.Stop();
		base.OnFormClosing(e);
	}
}
