using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// The Android file manager window: browses the files of a connected device through adb (a
/// folder at a time, folders first), and copies the selected file to this computer or a file of
/// this computer into the folder shown. The device is picked when the window is first refreshed.
/// </summary>
public class FileManagerModel : ToolWindowModel
{
	readonly ToolStrip _Toolbar = new ToolStrip();
	readonly ToolStripTextBox _Path = new ToolStripTextBox { AutoSize = false, Width = 300 };
	readonly ListView _Files = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false };
	AdbClient _Adb;
	AdbClient.Device _Device;
	string _CurrentPath = "/sdcard";

	public FileManagerModel()
	{
		Text = "File Manager";
		_Files.Columns.Add("Name", 300);
		_Files.Columns.Add("Type", 80);
		_Files.ItemActivate += (s, e) => RunSafely(OpenSelected);
		_Path.KeyDown += (s, e) =>
		{
			if (e.KeyCode == Keys.Enter)
				RunSafely(() => Navigate(_Path.Text));
		};

		_Toolbar.Items.Add(new ToolStripButton("Device...", null, (s, e) => RunSafely(SelectDevice)));
		_Toolbar.Items.Add(new ToolStripButton("Up", null, (s, e) => RunSafely(() => Navigate(GetParent(_CurrentPath)))));
		_Toolbar.Items.Add(_Path);
		_Toolbar.Items.Add(new ToolStripButton("Refresh", null, (s, e) => RunSafely(Refresh)));
		_Toolbar.Items.Add(new ToolStripSeparator());
		_Toolbar.Items.Add(new ToolStripButton("Download...", null, (s, e) => RunSafely(DownloadSelected)));
		_Toolbar.Items.Add(new ToolStripButton("Upload...", null, (s, e) => RunSafely(Upload)));

		Controls.Add(_Files);
		Controls.Add(_Toolbar);
		_Toolbar.Dock = DockStyle.Top;
	}

	void RunSafely(Action action)
	{
		try
		{
			action();
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception ex)
		{
			Dialogs2.ShowException(ex);
		}
	}

	/// <summary>
	/// Lists the folder shown, asking for the device first when none is chosen yet. (It hides
	/// Control.Refresh, so that repainting never lists the device.)
	/// </summary>
	public new void Refresh()
	{
		if (_Device == null)
			SelectDevice();
		else
			Navigate(_CurrentPath);
	}

	void SelectDevice()
	{
		_Device = AndroidLauncher.PickDevice(null, null);
		_Adb = new AdbClient(SdkTools.AdbPath, null) { SelectedDevice = _Device };
		Text = "File Manager - " + _Device;
		Navigate(_CurrentPath);
	}

	/// <summary>
	/// "/a/b" gives "/a"; the root stays the root.
	/// </summary>
	internal static string GetParent(string path)
	{
		path = (path ?? "/").TrimEnd('/');
		int idx = path.LastIndexOf('/');
		return idx <= 0 ? "/" : path.Substring(0, idx);
	}

	internal static string Combine(string folder, string name) => folder.TrimEnd('/') + "/" + name;

	void Navigate(string path)
	{
		if (_Adb == null)
		{
			SelectDevice();
			return;
		}

		// "ls -p" marks folders with a trailing slash.
		var entries = _Adb.ListFiles("-p \"" + path + "\"") ?? throw new Exception("Cannot list " + path + " on " + _Device);
		_CurrentPath = path;
		_Path.Text = path;
		_Files.BeginUpdate();
		try
		{
			_Files.Items.Clear();
			foreach (var entry in entries.Where(e => !string.IsNullOrWhiteSpace(e)).OrderBy(e => !e.EndsWith("/")).ThenBy(e => e, StringComparer.Ordinal))
			{
				bool isFolder = entry.EndsWith("/");
				var item = new ListViewItem(new[] { entry.TrimEnd('/'), isFolder ? "Folder" : "File" }) { Tag = isFolder };
				_Files.Items.Add(item);
			}
		}
		finally
		{
			_Files.EndUpdate();
		}
	}

	ListViewItem SelectedItem => _Files.SelectedItems.Cast<ListViewItem>().FirstOrDefault();

	void OpenSelected()
	{
		var item = SelectedItem;
		if (item == null)
			return;
		if ((bool)item.Tag)
			Navigate(Combine(_CurrentPath, item.Text));
		else
			DownloadSelected();
	}

	void DownloadSelected()
	{
		var item = SelectedItem;
		if (item == null || (bool)item.Tag)
			return;

		using (var dlg = new SaveFileDialog { FileName = item.Text, Title = "Save " + item.Text })
		{
			if (dlg.ShowDialog(this) != DialogResult.OK)
				return;
			_Adb.PullFile(Combine(_CurrentPath, item.Text), dlg.FileName, _Device);
		}
	}

	void Upload()
	{
		if (_Adb == null)
			SelectDevice();

		using (var dlg = new OpenFileDialog { Title = "Copy a file to " + _CurrentPath })
		{
			if (dlg.ShowDialog(this) != DialogResult.OK)
				return;
			_Adb.PushFile(dlg.FileName, Combine(_CurrentPath, Path.GetFileName(dlg.FileName)), _Device);
		}
		Navigate(_CurrentPath);
	}
}
