using System;
using System.Linq;
using System.Windows.Forms;
using Dravidor.GUI.Portable.Services;
using VisualTTY;

/// <summary>
/// Lets the user pick one of the SSH hosts set up in <see cref="SshSettingsStore"/> and connects to
/// it: m_Result is the chosen host and m_MachineData the signed-in connection; both stay null when
/// the user cancels, m_MachineData also when the host cannot be reached (the error is shown).
/// </summary>
public class HostSelectionDialog : DpiAwareForm
{
	readonly PortableGUIService m_GUI;
	readonly ListBox lstHosts;
	readonly Button btnOK, btnCancel;

	public SSHConnectionSettings m_Result;
	public SshConnectionInfo m_MachineData;

	/// <param name="allowLocalComputer">false: only the SSH hosts are offered (the store holds nothing else).</param>
	public HostSelectionDialog(PortableGUIService gui, bool allowLocalComputer)
	{
		m_GUI = gui;
		Text = "Select a Linux machine";
		StartPosition = FormStartPosition.CenterParent;
		FormBorderStyle = FormBorderStyle.SizableToolWindow;
		ClientSize = new System.Drawing.Size(360, 260);

		lstHosts = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
		lstHosts.DoubleClick += (s, e) => { if (lstHosts.SelectedItem != null) DialogResult = DialogResult.OK; };
		foreach (SSHConnectionSettings settings in SshSettingsStore.Default.Connections.OrderBy(c => c.DisplayName))
			lstHosts.Items.Add(new HostItem(settings));
		if (lstHosts.Items.Count > 0)
			lstHosts.SelectedIndex = 0;

		btnOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Anchor = AnchorStyles.Right | AnchorStyles.Bottom };
		btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Right | AnchorStyles.Bottom };
		var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
		buttons.Controls.Add(btnCancel);
		buttons.Controls.Add(btnOK);
		Controls.Add(lstHosts);
		Controls.Add(buttons);
		AcceptButton = btnOK;
		CancelButton = btnCancel;
	}

	class HostItem
	{
		public readonly SSHConnectionSettings Settings;

		public HostItem(SSHConnectionSettings settings)
		{
			Settings = settings;
		}

		public override string ToString() => Settings.DisplayName;
	}

	/// <summary>
	/// Shows the list and connects to the chosen host.
	/// </summary>
	public void SelectHost()
	{
		if (ShowDialog() != DialogResult.OK || !(lstHosts.SelectedItem is HostItem item))
			return;

		m_Result = item.Settings;
		var connection = new SshConnectionInfo(item.Settings, null);
		try
		{
			Cursor.Current = Cursors.WaitCursor;
			connection.Connect();
			item.Settings.UpdateLastConnectionTime();
			m_MachineData = connection;
		}
		catch (Exception ex)
		{
			connection.Dispose();
			if (m_GUI != null)
				m_GUI.ReportException(ex);
			else
				MessageBox.Show(ex.Message, "Cannot connect to " + item.Settings.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
		finally
		{
			Cursor.Current = Cursors.Default;
		}
	}
}
