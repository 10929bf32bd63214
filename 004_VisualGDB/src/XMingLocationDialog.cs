using System;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Windows.Forms;

/// <summary>
/// Shown when a program on the remote machine opens an X11 window and no X server answers on
/// localhost:6000: asks where the X server executable is (OK, with XServerLocation set); when the
/// connection attempt still pending on localhost:6000 succeeds meanwhile, the dialog closes with
/// Ignore and the client is connected.
/// </summary>
public class XMingLocationDialog : DpiAwareForm
{
	readonly TcpClient _Client;
	IAsyncResult _PendingConnect;
	readonly TextBox _Location = new TextBox { Dock = DockStyle.Fill };
	readonly Timer _Timer = new Timer { Interval = 200 };

	public XMingLocationDialog(TcpClient client, IAsyncResult pendingConnect, string location)
	{
		_Client = client;
		_PendingConnect = pendingConnect;
		Text = "X Server Required";
		ClientSize = new Size(520, 130);
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MinimizeBox = MaximizeBox = false;

		var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new Padding(6) };
		table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		var message = new Label { Dock = DockStyle.Fill, Text = "A remote program wants to show a window, but no X server is running on this computer. Please specify the X server executable (e.g. XMing) or start it manually." };
		table.Controls.Add(message, 0, 0);
		table.SetColumnSpan(message, 2);
		var browse = new Button { Text = "...", Width = 30 };
		browse.Click += (s, e) => Browse();
		table.Controls.Add(_Location, 0, 1);
		table.Controls.Add(browse, 1, 1);

		var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
		var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
		var ok = new Button { Text = "OK" };
		ok.Click += (s, e) => Accept();
		buttons.Controls.Add(cancel);
		buttons.Controls.Add(ok);
		table.Controls.Add(buttons, 0, 2);
		table.SetColumnSpan(buttons, 2);
		Controls.Add(table);
		AcceptButton = ok;
		CancelButton = cancel;

		XServerLocation = location;
		_Timer.Tick += (s, e) => CheckConnected();
		_Timer.Start();
	}

	public string XServerLocation
	{
		get => _Location.Text;
		set => _Location.Text = value ?? "";
	}

	/// <summary>
	/// Ends the pending connection attempt once it completes: connected (an X server was started
	/// by hand meanwhile), the dialog closes with Ignore.
	/// </summary>
	void CheckConnected()
	{
		if (_PendingConnect == null || !_PendingConnect.IsCompleted)
			return;
		try
		{
			_Client.EndConnect(_PendingConnect);
			_PendingConnect = null;
			DialogResult = DialogResult.Ignore;
		}
		catch (Exception)
		{
			// A refused attempt cannot be made again on the same client: the user chooses the
			// server's location instead.
			_PendingConnect = null;
		}
	}

	void Browse()
	{
		using (var dlg = new OpenFileDialog { Filter = "Executable files|*.exe", FileName = XServerLocation })
			if (dlg.ShowDialog(this) == DialogResult.OK)
				XServerLocation = dlg.FileName;
	}

	void Accept()
	{
		if (!File.Exists(XServerLocation))
		{
			MessageBox.Show(this, "Please specify an existing X server executable.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			return;
		}
		DialogResult = DialogResult.OK;
	}

	protected override void OnFormClosed(FormClosedEventArgs e)
	{
		_Timer.Dispose();
		base.OnFormClosed(e);
	}
}
