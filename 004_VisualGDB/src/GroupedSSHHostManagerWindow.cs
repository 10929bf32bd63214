using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VisualTTY;

/// <summary>
/// Manage Saved Hosts: the SSH hosts that the user has set up (the SshSettingsStore that the host
/// selectors read), one group per machine (the host name without its port) with a line for each
/// user/port stored for it. Removing a line deletes its file, so the host is asked for again at
/// the next connection.
/// </summary>
internal class GroupedSSHHostManagerWindow : DpiAwareForm
{
	readonly ListView _Hosts = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };

	public GroupedSSHHostManagerWindow()
	{
		Text = "Saved SSH hosts";
		StartPosition = FormStartPosition.CenterScreen;
		MinimizeBox = MaximizeBox = false;
		ClientSize = new System.Drawing.Size(500, 320);

		_Hosts.Columns.Add("Connection", 260);
		_Hosts.Columns.Add("User", 100);
		_Hosts.Columns.Add("Authentication", 100);

		var remove = new Button { Text = "Remove", AutoSize = true };
		remove.Click += (s, e) => RemoveSelected();
		var close = new Button { Text = "Close", DialogResult = DialogResult.Cancel };
		var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom, AutoSize = true };
		buttons.Controls.Add(close);
		buttons.Controls.Add(remove);

		var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
		panel.Controls.Add(_Hosts);
		panel.Controls.Add(buttons);
		Controls.Add(panel);
		CancelButton = close;

		Reload();
	}

	static SshSettingsStore Store => AppHost.ActionRunner?.Connections.SshSettingsStore ?? SshSettingsStore.Default;

	void Reload()
	{
		_Hosts.Items.Clear();
		_Hosts.Groups.Clear();
		foreach (var machine in Store.Connections.GroupBy(c => SSHConnectionSettings.StripPortNumber(c.HostName) ?? "", StringComparer.InvariantCultureIgnoreCase).OrderBy(g => g.Key, StringComparer.InvariantCultureIgnoreCase))
		{
			var group = new ListViewGroup(machine.Key, machine.Key);
			_Hosts.Groups.Add(group);
			foreach (var host in machine)
				_Hosts.Items.Add(new ListViewItem(new[] { host.DisplayName, host.UserName, host.AuthenticationType.ToString() }, group) { Tag = host });
		}
	}

	void RemoveSelected()
	{
		var hosts = _Hosts.SelectedItems.Cast<ListViewItem>().Select(i => (SSHConnectionSettings)i.Tag).ToArray();
		if (hosts.Length == 0 || !Dialogs2.AskYesNo("Remove " + string.Join(", ", hosts.Select(h => h.DisplayName)) + " from the saved hosts?"))
			return;
		foreach (var host in hosts)
		{
			try
			{
				if (host.FileName != null && File.Exists(host.FileName))
					File.Delete(host.FileName);
			}
			catch (Exception ex)
			{
				Dialogs2.ShowError(ex);
			}
		}
		Reload();
	}
}
