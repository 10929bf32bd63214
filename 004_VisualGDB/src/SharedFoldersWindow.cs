/*
 * Shows the computer's disk shares in a details list and acts on the rows the user selects. The
 * constructor lays out the list and buttons, then calls Reload, which fills the list from a WMI
 * query. Stopping a share calls the WMI Delete method on each selected share, looked up by the
 * name kept in the row's Tag, then reloads the list.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Windows.Forms;

/// <summary>
/// Manage Shared Folders: the disk shares of this computer (Win32_Share of type 0, the shares that
/// MountPointResolver maps Linux mounts through), with their paths. A share can be opened or
/// stopped; stopping one needs administrator rights, and Windows' own error code is shown when it
/// is refused.
/// </summary>
internal class SharedFoldersWindow : DpiAwareForm
{
	readonly ListView _Shares = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };

	public SharedFoldersWindow()
	{
		Text = "Shared folders";
		StartPosition = FormStartPosition.CenterScreen;
		MinimizeBox = MaximizeBox = false;
		ClientSize = new System.Drawing.Size(520, 300);

		_Shares.Columns.Add("Share", 150);
		_Shares.Columns.Add("Folder", 330);

		var open = new Button { Text = "Open folder", AutoSize = true };
		open.Click += (s, e) => OpenSelected();
		var stop = new Button { Text = "Stop sharing", AutoSize = true };
		stop.Click += (s, e) => StopSelected();
		var close = new Button { Text = "Close", DialogResult = DialogResult.Cancel };
		var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom, AutoSize = true };
		buttons.Controls.Add(close);
		buttons.Controls.Add(stop);
		buttons.Controls.Add(open);

		var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
		// The list is added before the bottom-docked buttons because WinForms docks the last-added
		// control first, so the buttons take the bottom and the list fills the rest.
		panel.Controls.Add(_Shares);
		panel.Controls.Add(buttons);
		Controls.Add(panel);
		CancelButton = close;

		Reload();
	}

	void Reload()
	{
		_Shares.Items.Clear();
		try
		{
			// Each share's name is kept in the row's Tag so that StopSelected can find the WMI
			// object by it.
			using (var searcher = new ManagementObjectSearcher("SELECT Name, Path FROM Win32_Share WHERE Type = 0"))
				foreach (ManagementObject share in searcher.Get())
					_Shares.Items.Add(new ListViewItem(new[] { share["Name"] as string, share["Path"] as string }) { Tag = share["Name"] as string });
		}
		catch (Exception ex)
		{
			// On failure the list stays empty, since it was cleared first.
			Dialogs2.ShowError(ex);
		}
	}

	void OpenSelected()
	{
		foreach (ListViewItem item in _Shares.SelectedItems)
			Process.Start("explorer.exe", "\"" + item.SubItems[1].Text + "\"");
	}

	void StopSelected()
	{
		// Names are collected before asking, and nothing is asked when no row is selected.
		var names = _Shares.SelectedItems.Cast<ListViewItem>().Select(i => (string)i.Tag).ToArray();
		if (names.Length == 0 || !Dialogs2.AskYesNo("Stop sharing " + string.Join(", ", names) + "? Machines that have mounted them will lose access."))
			return;
		foreach (var name in names)
		{
			try
			{
				// Backslashes and single quotes are escaped for the WMI object path, so a name a'b
				// becomes 'a\'b'.
				using (var share = new ManagementObject("Win32_Share.Name='" + name.Replace("\\", "\\\\").Replace("'", "\\'") + "'"))
				{
					// Delete returns 0 on success; a failing share shows its code and the loop
					// moves on to the next one.
					var code = Convert.ToUInt32(share.InvokeMethod("Delete", null));
					if (code != 0)
						Dialogs2.ShowError($"Cannot stop sharing {name} (error {code})");
				}
			}
			catch (Exception ex)
			{
				Dialogs2.ShowError(ex);
			}
		}
		Reload();
	}
}
