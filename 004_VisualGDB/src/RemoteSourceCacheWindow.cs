using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// Manage Source Cache: the remote source cache folders of the build machines
/// (SourceMappingContext: one folder per host under its CacheRoot), each with the size it takes
/// here. A folder can be opened or deleted; a deleted one is filled again the next time a
/// project on that host needs its headers.
/// </summary>
internal class RemoteSourceCacheWindow : DpiAwareForm
{
	readonly ListView _Folders = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };

	public RemoteSourceCacheWindow()
	{
		Text = "Remote source cache";
		StartPosition = FormStartPosition.CenterScreen;
		MinimizeBox = MaximizeBox = false;
		ClientSize = new System.Drawing.Size(500, 300);

		_Folders.Columns.Add("Host", 330);
		_Folders.Columns.Add("Size", 120);

		var open = new Button { Text = "Open folder", AutoSize = true };
		open.Click += (s, e) => OpenSelected();
		var delete = new Button { Text = "Delete", AutoSize = true };
		delete.Click += (s, e) => DeleteSelected();
		var close = new Button { Text = "Close", DialogResult = DialogResult.Cancel };
		var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom, AutoSize = true };
		buttons.Controls.Add(close);
		buttons.Controls.Add(delete);
		buttons.Controls.Add(open);

		var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
		panel.Controls.Add(_Folders);
		panel.Controls.Add(buttons);
		Controls.Add(panel);
		CancelButton = close;

		Reload();
	}

	void Reload()
	{
		_Folders.Items.Clear();
		string root = SourceMappingContext.CacheRoot;
		if (!Directory.Exists(root))
			return;
		foreach (var dir in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
		{
			var item = new ListViewItem(new[] { Path.GetFileName(dir), KeyValueSplitter.FormatSize(GetSize(dir), true) }) { Tag = dir };
			_Folders.Items.Add(item);
		}
	}

	static long GetSize(string dir)
	{
		try
		{
			return new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "cannot measure " + dir);
			return 0;
		}
	}

	void OpenSelected()
	{
		foreach (ListViewItem item in _Folders.SelectedItems)
			Process.Start("explorer.exe", "\"" + item.Tag + "\"");
	}

	void DeleteSelected()
	{
		var dirs = _Folders.SelectedItems.Cast<ListViewItem>().Select(i => (string)i.Tag).ToArray();
		if (dirs.Length == 0 || !Dialogs2.AskYesNo("Delete the cached sources of " + string.Join(", ", dirs.Select(Path.GetFileName)) + "?"))
			return;
		foreach (var dir in dirs)
		{
			try
			{
				Directory.Delete(dir, true);
			}
			catch (Exception ex)
			{
				Dialogs2.ShowError(ex);
			}
		}
		Reload();
	}
}
