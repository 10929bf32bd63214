using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using VisualGDB.Mount_Manager;
using ZalmeZa.Commands;

/// <summary>
/// Sets up the shared folders through which a Linux machine and this computer see the same
/// sources: a Windows share mounted on the machine (mount.cifs), or a folder of the machine shared
/// with Samba. It lists what the machine has of both and selects the one that holds the directory
/// the caller names, or fills in the fields that set one up for it (SambaShareManager does the
/// work on the machine).
/// </summary>
public class MountSetupDialog : DpiAwareForm
{
	#region Designer
	private System.ComponentModel.IContainer components = null;

	protected override void Dispose(bool disposing)
	{
		if (disposing && (components != null)) { components.Dispose(); }
		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		this.lblHost = new Label { Dock = DockStyle.Top, Height = 24, Padding = new Padding(5, 5, 5, 0), Text = "No Linux machine is selected." };
		this.lvShares = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
		this.lvShares.Columns.Add("Shared folder", 200);
		this.lvShares.Columns.Add("Directory on the Linux machine", 220);
		this.grpMounted = new ListViewGroup("Windows shares mounted on the Linux machine");
		this.grpSamba = new ListViewGroup("Folders of the Linux machine shared with Samba");
		this.lvShares.Groups.Add(this.grpMounted);
		this.lvShares.Groups.Add(this.grpSamba);

		this.txtShare = new TextBox { Dock = DockStyle.Fill };
		this.txtMountPoint = new TextBox { Dock = DockStyle.Fill };
		this.txtUser = new TextBox { Dock = DockStyle.Fill };
		this.txtPassword = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
		this.btnMount = new Button { Text = "Mount", AutoSize = true };
		this.btnMount.Click += new EventHandler(this.btnMount_Click);
		this.grpMount = CreateGroup("Mount a Windows share on the Linux machine", new[] { "Windows share (\\\\computer\\share):", "Mount at (Linux directory):", "User name:", "Password:" }, new Control[] { this.txtShare, this.txtMountPoint, this.txtUser, this.txtPassword }, this.btnMount);

		this.txtFolder = new TextBox { Dock = DockStyle.Fill };
		this.txtShareName = new TextBox { Dock = DockStyle.Fill };
		this.btnShare = new Button { Text = "Share", AutoSize = true };
		this.btnShare.Click += new EventHandler(this.btnShare_Click);
		this.grpShare = CreateGroup("Share a folder of the Linux machine with Samba", new[] { "Linux directory:", "Share name:" }, new Control[] { this.txtFolder, this.txtShareName }, this.btnShare);

		var setup = new TableLayoutPanel { Dock = DockStyle.Bottom, ColumnCount = 2, RowCount = 1, Height = 170 };
		setup.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
		setup.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
		setup.Controls.Add(this.grpMount, 0, 0);
		setup.Controls.Add(this.grpShare, 1, 0);

		var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 33, Padding = new Padding(5) };
		var btnClose = new Button { Text = "Close", DialogResult = DialogResult.OK };
		var btnRefresh = new Button { Text = "Refresh" };
		btnRefresh.Click += (s, e) => ReloadShares();
		bar.Controls.Add(btnClose);
		bar.Controls.Add(btnRefresh);

		this.SuspendLayout();
		this.ClientSize = new System.Drawing.Size(720, 480);
		this.Controls.Add(this.lvShares);
		this.Controls.Add(setup);
		this.Controls.Add(bar);
		this.Controls.Add(this.lblHost);
		this.AcceptButton = btnClose;
		this.CancelButton = btnClose;
		this.MinimumSize = new System.Drawing.Size(600, 400);
		this.Name = "MountSetupDialog";
		this.Text = "Shared Folders";
		this.ResumeLayout(false);
	}

	static GroupBox CreateGroup(string title, string[] labels, Control[] fields, Button action)
	{
		var group = new GroupBox { Text = title, Dock = DockStyle.Fill };
		var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = labels.Length + 1 };
		table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		for (int i = 0; i < labels.Length; i++)
		{
			table.Controls.Add(new Label { Text = labels[i], AutoSize = true, Anchor = AnchorStyles.Left }, 0, i);
			table.Controls.Add(fields[i], 1, i);
		}
		table.Controls.Add(action, 1, labels.Length);
		group.Controls.Add(table);
		return group;
	}

	private Label lblHost;
	private ListView lvShares;
	private ListViewGroup grpMounted, grpSamba;
	private GroupBox grpMount, grpShare;
	private TextBox txtShare, txtMountPoint, txtUser, txtPassword, txtFolder, txtShareName;
	private Button btnMount, btnShare;
	#endregion

	RemoteHostSettings _Host;
	List<MountModels.MountedShare> _Mounted = new List<MountModels.MountedShare>();
	List<SharedUnixFolder> _Shared = new List<SharedUnixFolder>();

	public MountSetupDialog()
	{
		InitializeComponent();
		this.grpMount.Enabled = this.grpShare.Enabled = false;
	}

	/// <summary>
	/// Shows the shares of the host and selects the Windows share mounted there that holds the
	/// directory; with none, the mount fields are filled in for a share of this computer mounted at
	/// the directory.
	/// </summary>
	public void SelectWindowsMapping(string linuxDirectory, RemoteHostSettings host)
	{
		SetHost(host);
		var mount = _Mounted.Where(m => IsUnder(linuxDirectory, m.directory)).OrderByDescending(m => m.directory.Length).FirstOrDefault();
		if (mount != null)
		{
			SelectRow(mount);
			return;
		}
		txtShare.Text = "\\\\" + Environment.MachineName + "\\";
		txtMountPoint.Text = linuxDirectory ?? "";
		txtUser.Text = Environment.UserName;
		txtShare.Focus();
	}

	/// <summary>
	/// Shows the shares of the host and selects its Samba share that holds the directory; with
	/// none, the share fields are filled in for the directory (shared under its own name).
	/// </summary>
	public void SelectLinuxMapping(RemoteHostSettings host, string linuxDirectory)
	{
		SetHost(host);
		var share = _Shared.Where(s => !string.IsNullOrEmpty(s.FolderPath) && IsUnder(linuxDirectory, s.FolderPath)).OrderByDescending(s => s.FolderPath.Length).FirstOrDefault();
		if (share != null)
		{
			SelectRow(share);
			return;
		}
		txtFolder.Text = linuxDirectory ?? "";
		txtShareName.Text = (linuxDirectory ?? "").TrimEnd('/').Split('/').LastOrDefault() ?? "";
		txtFolder.Focus();
	}

	/// <summary>
	/// Shows the dialog modally; the caller selects the mapping it asks about once it is shown.
	/// </summary>
	public void PromptAndShowAsNeeded()
	{
		ShowDialogTracked();
	}

	void SetHost(RemoteHostSettings host)
	{
		_Host = host;
		lblHost.Text = "Linux machine: " + RemoteHostSettings.GetUserFriendlyComputerName(host);
		grpMount.Enabled = grpShare.Enabled = RemoteHostSettings.IsValid(host);
		ReloadShares();
	}

	/// <summary>
	/// Reads the host's cifs mounts and Samba shares again; what cannot be read is shown in place
	/// of the host's name.
	/// </summary>
	void ReloadShares()
	{
		lvShares.Items.Clear();
		_Mounted = new List<MountModels.MountedShare>();
		_Shared = new List<SharedUnixFolder>();
		if (!RemoteHostSettings.IsValid(_Host))
			return;
		try
		{
			using (var runner = AppHost.ActionRunner.Connections.Connect(_Host, ConnectionMode.Lightweight, null))
				_Mounted = SambaShareManager.GetMountedShares(runner);
			_Shared = MountPointResolver.ReadSambaShares(_Host).Where(s => !string.IsNullOrEmpty(s.FolderPath)).ToList();
		}
		catch (Exception ex)
		{
			lblHost.Text = "Cannot read the shares of " + RemoteHostSettings.GetUserFriendlyComputerName(_Host) + ": " + ex.Message;
		}

		foreach (var mount in _Mounted)
			lvShares.Items.Add(new ListViewItem(new[] { "\\\\" + mount.server + "\\" + mount.share, mount.directory }, grpMounted) { Tag = mount });
		foreach (var share in _Shared)
			lvShares.Items.Add(new ListViewItem(new[] { "\\\\" + _Host.HostName + "\\" + share.ShareName, share.FolderPath }, grpSamba) { Tag = share });
	}

	void SelectRow(object tag)
	{
		foreach (ListViewItem item in lvShares.Items)
			if (item.Tag == tag)
			{
				item.Selected = true;
				item.EnsureVisible();
				lvShares.Focus();
			}
	}

	static bool IsUnder(string path, string root)
	{
		if (path == null || root == null)
			return false;
		root = root.TrimEnd('/');
		return path.TrimEnd('/') == root || path.StartsWith(root + "/", StringComparison.Ordinal);
	}

	void btnMount_Click(object sender, EventArgs e)
	{
		try
		{
			// \\server\share: the server (this computer when left out) and the share's name.
			var parts = txtShare.Text.Trim().TrimStart('\\').Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length != 2)
				throw new Exception("Please specify the Windows share as \\\\computer\\share");
			if (string.IsNullOrWhiteSpace(txtMountPoint.Text))
				throw new Exception("Please specify the directory to mount the share at");

			using (var runner = AppHost.ActionRunner.Connections.Connect(_Host, ConnectionMode.Default, null))
				SambaShareManager.MountShare(runner, parts[0], parts[1], txtMountPoint.Text.Trim(), txtUser.Text.Trim(), txtPassword.Text);

			string directory = txtMountPoint.Text.Trim();
			ReloadShares();
			SelectWindowsMapping(directory, _Host);
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception ex)
		{
			Dialogs2.ShowException(ex);
		}
	}

	void btnShare_Click(object sender, EventArgs e)
	{
		try
		{
			string folder = txtFolder.Text.Trim(), shareName = txtShareName.Text.Trim();
			if (folder == "" || shareName == "")
				throw new Exception("Please specify the directory to share and the name of the share");

			using (var runner = AppHost.ActionRunner.Connections.Connect(_Host, ConnectionMode.Default, null))
				InteractiveLinuxActionWindow.RunActionInteractively<int>(runner, rtc =>
				{
					SambaShareManager.CreateShare(rtc, folder, shareName, true, _Host.UserName, "/tmp");
					SambaShareManager.EnsureSelinuxSambaAccess(rtc);
					SambaShareManager.EnsureRemoteSmbReachable(rtc, _Host.HostName);
					return 0;
				}, "Sharing " + folder, new[] { new ActionStep("Creating a Samba share", null) });

			SelectLinuxMapping(_Host, folder);
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception ex)
		{
			Dialogs2.ShowException(ex);
		}
	}
}
