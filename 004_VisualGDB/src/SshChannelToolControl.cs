/*
 * Hosts an SSH shell inside a terminal emulator panel and offers file and directory transfers over
 * the same connection. A nested session object connects on demand and owns the shell channel.
 * Whenever the channel changes, the session tells the control, which then swaps the link label for
 * the terminal, wires output decoding and sizes the pseudo-terminal. Keystrokes flow from the
 * emulator to the session's channel, and output flows back through a decoder into the emulator.
 * Single-file copies run on a worker thread and report through one progress method that moves
 * itself to the UI thread. X11 channel requests are served by connecting to a local X server, or
 * by locating and launching one.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using ManagedLibSSH2.Settings;
using VisualTTY;

public class SshChannelToolControl : TerminalHostBase
{
	/// <summary>
	/// Replaced with a new decoder each time a channel is attached in OnSSHChannelUpdated; while it
	/// is null, OnChannelOutput drops incoming data.
	/// </summary>
	ChannelDecoder m_Decoder;

	/// <summary>
	/// Null until the first ConnectSession call, and replaced only when the host settings differ.
	/// The toolbar handlers dereference it without a check and rely on the toolbar staying disabled
	/// until a channel exists.
	/// </summary>
	RemoteShellSession _HostState;

	/// <summary>
	/// Passed by ref to SessionLauncher.ResolveSessionHost, so its value carries over between
	/// transfer dialogs. It is cleared whenever the channel changes, and quick download falls back
	/// to it.
	/// </summary>
	string m_DestinationPath;
	/// <summary>
	/// Written by UpdateProgress on the UI thread; FocusProgress resizes the progress bar only
	/// while this is true.
	/// </summary>
	bool m_CopyInProgress;
	/// <summary>
	/// Set by the Cancel button and reset at the start of each transfer. Only copy-progress
	/// callbacks check it, and they throw OperationCanceledException to stop the copy.
	/// </summary>
	bool m_CancelOperation;

	private IContainer components;
	private ToolStrip toolStrip1;
	private TerminalEmulator terminalEmulatorControl1;
	private LinkLabel linkLabel1;
	private ThreadRunner threadRunner1;
	private ToolStripLabel toolStripLabel1;
	private ToolStripButton btnDownload;
	private ToolStripButton btnQuickDownload;
	private ToolStripButton btnUpload;
	private ToolStripButton btnDownloadDir;
	private ToolStripButton btnUploadDir;
	private RemoteFileBrowser remoteFileBrowser1;
	private ToolStripProgressBar toolStripProgressBar1;
	private ToolStripButton btnCancel;
	private ToolStripButton btnCaptureKeys;
	private ToolStripButton btnOpenTerminal;

	/// <summary>
	/// Owns the connection and shell channel for one host. Every channel change goes through the
	/// m_Channel setter, which disposes the old channel, moves the Closed handler and notifies the
	/// parent control.
	/// </summary>
	class RemoteShellSession : IDisposable
	{
		public readonly ZalmeZa.Commands.RemoteHostSettings HostSettings;
		readonly SshChannelToolControl Parent;
		public readonly string localFolder;
		bool _KeepOpen;
		SshConnectionInfo m_Session;
		string m_LogFile;
		CommandRunner2 _Helper;
		ShellChannel _Channel;

		/// <summary>
		/// localFolder is the directory of the saved project file when there is one, otherwise the
		/// desktop. Transfers use it as the default local side.
		/// </summary>
		public RemoteShellSession(ZalmeZa.Commands.RemoteHostSettings settings, VisualGDB.VisualGDBProjectSettings2 projectSettings, SshChannelToolControl parent)
		{
			HostSettings = settings;
			Parent = parent;
			if (!string.IsNullOrEmpty(projectSettings?.SavedFileName))
				localFolder = Path.GetDirectoryName(projectSettings.SavedFileName);
			else
				localFolder = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
		}

		/// <summary>
		/// Set to true by SendInitialData and never cleared here. While true, Release keeps the
		/// channel and helper alive after the host closes.
		/// </summary>
		public bool KeepOpen { get { return _KeepOpen; } private set { _KeepOpen = value; } }

		public bool MatchesSettings(ZalmeZa.Commands.RemoteHostSettings settings)
		{
			return (ZalmeZa.Commands.RemoteHostSettings.AreEqual(HostSettings, settings));
		}

		public string DisplayName { get { return AppHost.ActionRunner.Connections.GetUserName(this.HostSettings) + "@" + this.HostSettings.HostName; } }

		/// <summary>
		/// Clearing the channel and helper goes through their setters, which dispose the old
		/// objects. The channel setter also tells the parent, so the UI reverts to the link label.
		/// </summary>
		public void Dispose()
		{
			SshConnectionInfo session = m_Session;
			if (session != null)
				session.ConnectionLost -= OnDisconnected;
			m_Channel = null;
			m_Helper = null;
		}

		/// <summary>
		/// Returns the cached connection, or connects through the shared connection manager in
		/// terminal mode. It throws if the connect fails or the target exposes no FileSystemHost
		/// connection. The ConnectionLost subscription clears the cache, so the next call
		/// reconnects.
		/// </summary>
		public SshConnectionInfo GetSession()
		{
			if (m_Session != null)
				return m_Session;

			CommandRunner2 helper = AppHost.ActionRunner.Connections.Connect(this.HostSettings, ConnectionMode.Terminal, null) ?? throw new Exception("Failed to connect to target");
			m_Session = (helper.target as FileSystemHost)?.Connection ?? throw new Exception("Failed to obtain the SSH session");
			m_LogFile = (helper.target as FileSystemHost)?.Connection.Settings.FileName;
			m_Helper = helper;
			m_Session.ConnectionLost += OnDisconnected;
			return m_Session;
		}

		/// <summary>
		/// Clearing m_Session forces a reconnect on the next GetSession; closing the channel brings
		/// the link label back.
		/// </summary>
		void OnDisconnected(object sender, EventArgs e)
		{
			m_Session = null;
			OnChannelClosed(sender);
		}

		/// <summary>
		/// Called when the host closes. It always unhooks ConnectionLost but leaves m_Session
		/// cached. Channel and helper are disposed only when KeepOpen is false.
		/// </summary>
		public void Release()
		{
			SshConnectionInfo session = m_Session;
			if (session != null)
				session.ConnectionLost -= OnDisconnected;

			if (!KeepOpen)
			{
				m_Channel = null;
				m_Helper = null;
			}
		}

		/// <summary>
		/// Disposes the previous helper only when a different value is assigned, so assigning the
		/// same instance does not dispose it.
		/// </summary>
		CommandRunner2 m_Helper
		{
			get { return _Helper; }
			set
			{
				if (_Helper == value)
					return;
				_Helper?.Dispose();
				_Helper = value;
			}
		}

		/// <summary>
		/// Closed and ConnectionLost can arrive off the UI thread. Because setting m_Channel
		/// updates controls, this method re-posts itself with BeginInvoke first. Teardown
		/// exceptions are swallowed.
		/// </summary>
		void OnChannelClosed(object sender)
		{
			if (Parent.InvokeRequired)
			{
				Parent.BeginInvoke(new ParameterizedThreadStart(OnChannelClosed), sender);
				return;
			}

			try
			{
				m_Channel = null;
			}
			catch { }
		}

		/// <summary>
		/// The early return on an unchanged value avoids a double dispose and duplicate
		/// notifications. Closed is unsubscribed before Dispose, so a Closed event raised during
		/// disposal no longer reaches OnChannelClosed. The parent learns whether a log file is
		/// known.
		/// </summary>
		ShellChannel m_Channel
		{
			get { return _Channel; }
			set
			{
				if (_Channel == value)
					return;

				var oldChannel = _Channel;

				if (oldChannel != null)
					oldChannel.Closed -= OnChannelClosed;
				oldChannel?.Dispose();
				_Channel = value;
				if (value != null)
					value.Closed += OnChannelClosed;

				Parent.OnSSHChannelUpdated(oldChannel, value, this.m_LogFile != null);
			}
		}

		/// <summary>
		/// If OpenShell fails, it reports the error and m_Channel stays null, so nothing is sent.
		/// Null text also sends nothing.
		/// </summary>
		public void SendInitialData(RemoteHostSettingsSource terminalOutput)
		{
			this.KeepOpen = true;

			if (m_Channel == null)
				OpenShell();

			string s = terminalOutput.Text;
			if (s != null && m_Channel != null)
			{
				var bytes = Encoding.UTF8.GetBytes(s);
				m_Channel.k1.Write(bytes, 0, bytes.Length);
			}
		}

		/// <summary>
		/// Connection errors from GetSession and channel errors are reported in a dialog rather
		/// than thrown, leaving the current channel unchanged.
		/// </summary>
		public void OpenShell()
		{
			try
			{
				m_Channel = GetSession().OpenChannel(null, "xterm", ChannelOptions.Normal);
			}
			catch (Exception ex)
			{
				Dialogs2.ReportException(ex);
			}
		}

		/// <summary>
		/// Passes the path captured in GetSession, which is null before the first connect.
		/// </summary>
		public void RemoveTempKeyFile()
		{
			TempFileCleaner.OpenFile(m_LogFile);
		}

		/// <summary>
		/// Reads the field directly. With no channel this is a no-op, and write errors are
		/// swallowed so they do not reach the emulator's input handler.
		/// </summary>
		public void WriteInput(byte[] data, ChannelDataArgs args)
		{
			try
			{
				_Channel?.k1.Write(data, 0, data.Length);
			}
			catch { }
		}

		/// <summary>
		/// Does nothing when there is no channel; resize errors are ignored.
		/// </summary>
		public void ResizeTerminal(int width, int height)
		{
			try
			{
				_Channel?.ResizePty(width, height, 0, 0);
			}
			catch { }
		}
	}

	/// <summary>
	/// The initial capture-keys state comes from the global SSH setting and is applied to both the
	/// button and the emulator.
	/// </summary>
	public SshChannelToolControl()
	{
		InitializeComponent();

		DpiAwareForm.StyleToolStrip(toolStrip1, true);

		terminalEmulatorControl1.DirectKeyInput = btnCaptureKeys.Checked = AppHost.ActionRunner.Settings.Common.SSH.CaptureGlobalKeysInSSHConsole;
		terminalEmulatorControl1.Emulator.StatusTextChanged += OnStatusTextChanged;
	}

	/// <summary>
	/// The black-and-white override runs after the base appearance. The font is replaced only when
	/// the appearance supplies one and the setting allows it.
	/// </summary>
	protected override void ApplyTerminalAppearance(TerminalAppearance appearance)
	{
		base.ApplyTerminalAppearance(appearance);
		if (AppHost.ActionRunner.Settings.Common.GUI.UseBlackWhiteConsoleColorScheme)
		{
			terminalEmulatorControl1.BackColor = Color.Black;
			terminalEmulatorControl1.ForeColor = Color.White;
		}

		if (appearance.FontFamily != null && AppHost.ActionRunner.Settings.Common.GUI.UseCommandWindowFont)
			terminalEmulatorControl1.Font = Dravidor.GUI.WPF.WPFTools.ToWinformsFont(appearance.FontFamily, appearance.FontSize);
	}

	/// <summary>
	/// Lets a blocking caller wait on the launch controller. The event is set when the controller
	/// signals completion or when a property change leaves ErrorText non-null.
	/// </summary>
	class XServerLauncher : VisualTTY.XServerLaunchController
	{
		System.Threading.ManualResetEvent m_SocketReady = new System.Threading.ManualResetEvent(false);

		public XServerLauncher(TcpClient client, IAsyncResult initialConnectResult)
			: base(client, initialConnectResult)
		{
			PropertyChanged += StateChanged;
			SignalCompletion += StateChanged;
		}

		private void StateChanged()
		{
			m_SocketReady.Set();
		}

		/// <summary>
		/// Property changes without an error are ignored; only an error ends the wait early.
		/// </summary>
		private void StateChanged(object sender, PropertyChangedEventArgs e)
		{
			if (ErrorText != null)
				m_SocketReady.Set();
		}

		/// <summary>
		/// Together with InitialXServer below, this makes the controller start the custom X server
		/// at the configured path.
		/// </summary>
		protected override string InitialCustomXServer
		{
			get { return AppHost.ActionRunner.Settings.Common.Tools.XMingLocation; }
		}

		protected override XServerType InitialXServer
		{
			get { return XServerType.Custom; }
		}

		/// <summary>
		/// Polls every 100 ms inside RunItemized, so a user abort turns into
		/// OperationCanceledException. On success it returns the socket; otherwise it throws with
		/// the controller's error text. Any exception caught here is reported asynchronously on the
		/// UI thread, and the method returns null.
		/// </summary>
		public static TcpClient LaunchXServer(TcpClient client, IAsyncResult initialConnectResult)
		{
			var controller = new XServerLauncher(client, initialConnectResult);
			controller.Start();

			try
			{
				AppHost.ActionRunner.RunItemized<int>(
					(p) =>
					{
						while (!controller.m_SocketReady.WaitOne(100))
						{
							if (p.IsAborted)
								throw new OperationCanceledException();
						}

						return 0;
					}, "Starting X Server", default(Dravidor.GUI.Portable.Legacy.ErrorHandler), new string[] { "Starting X Server..." });

				return controller.SuccessfulSocket ?? throw new Exception(controller.ErrorText ?? "Failed to connect to X server");
			}
			catch (Exception ex)
			{
				AppHost.BeginInvoke(() => Dialogs2.ReportException(ex));
				return null;
			}
		}
	}

	void OnLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
	{
		// Does nothing before ConnectSession has created a session.
		_HostState?.OpenShell();
	}

	public override void OnHostClosing()
	{
		base.OnHostClosing();

		// With KeepOpen set, Release leaves the shell running.
		_HostState?.Release();
	}

	void OnChannelOutput(object sender, byte[] data, int offset, int length, int flags)
	{
		// The local copy makes the null check and the Decode call use the same instance.
		ChannelDecoder decoder = m_Decoder;
		if (decoder == null)
			return;

		string s = decoder.Decode(data, offset, length);
		terminalEmulatorControl1.AppendOutput(s);
	}

	/// <summary>
	/// Called from the m_Channel setter. A new channel gets a fresh decoder, an output
	/// subscription, the open flag, a pseudo-terminal sized to the current display and the X11
	/// hook. The toolbar is enabled only while a channel exists. The open-terminal button is shown
	/// only when the session knows a log file.
	/// </summary>
	void OnSSHChannelUpdated(ShellChannel oldChannel, ShellChannel newChannel, bool supportsLogging)
	{
		if (oldChannel != null)
			oldChannel.DataReceived -= OnChannelOutput;

		linkLabel1.Visible = (newChannel == null);
		terminalEmulatorControl1.Visible = newChannel != null;
		terminalEmulatorControl1.Emulator.InvalidateScreen();

		if (newChannel != null)
		{
			m_Decoder = new ChannelDecoder();
			newChannel.DataReceived += OnChannelOutput;
			newChannel.IsOpen = true;
			newChannel.ResizePty(terminalEmulatorControl1.Emulator.Buffer.DisplayWidth, terminalEmulatorControl1.Emulator.Buffer.DisplayHeight, 0, 0);
			AttachX11Forwarder(newChannel, this);
		}

		toolStripLabel1.Visible = false;
		toolStrip1.Enabled = (newChannel != null);
		m_DestinationPath = null;

		btnOpenTerminal.Visible = supportsLogging;
	}

	public void ConnectSession(ZalmeZa.Commands.RemoteHostSettings hostSettings, VisualGDB.VisualGDBProjectSettings2 projectSettings, RemoteHostSettingsSource initialTerminalOutput = null)
	{
		// For matching settings the existing session is kept and initialTerminalOutput is ignored.
		if (_HostState?.MatchesSettings(hostSettings) ?? false)
			return;

		// Disposing the old session clears its channel, which resets the UI through
		// OnSSHChannelUpdated. The new session has no channel until the link is clicked or initial
		// data is sent.
		ActionDisposable.DisposeAndClear(ref _HostState);
		_HostState = new RemoteShellSession(hostSettings, projectSettings, this);
		linkLabel1.Text = "Click here to open a new shell as " + _HostState.DisplayName;
		btnOpenTerminal.Visible = false;

		if (initialTerminalOutput != null)
			_HostState.SendInitialData(initialTerminalOutput);
	}

	void OnDataSent(object sender, byte[] data, ChannelDataArgs args)
	{
		_HostState.WriteInput(data, args);
	}

	void OnStatusTextChanged(object sender, EventArgs e)
	{
		toolStripLabel1.Visible = true;
		toolStripLabel1.Text = terminalEmulatorControl1.Emulator.StatusText;
	}

	/// <summary>
	/// The resize is posted through ThreadRunner instead of running inline in the emulator's event.
	/// The lambda checks _HostState again because it may change before the posted call runs.
	/// </summary>
	void OnScreenChanged(TerminalEmulator sender, int columns, int rows, ThreadRunner runner)
	{
		if (_HostState == null)
			return;

		ThreadRunner.Post(runner, () => _HostState?.ResizeTerminal(columns, rows));
	}

	/// <summary>
	/// Connection failures inside GetSession land in the catch and are reported. The dialog's local
	/// side starts at the session's localFolder.
	/// </summary>
	void OnDownload(object sender, EventArgs e)
	{
		try
		{
			string startupPath = SessionLauncher.ResolveSessionHost(terminalEmulatorControl1, _HostState.GetSession(), ref m_DestinationPath);
			FileTransferDialog dlg = new FileTransferDialog(new NameResolver(this.OpenRemoteFile), startupPath, false);
			dlg.BaseDirectory = _HostState.localFolder;

			ControlWithMargins(dlg);
			if (dlg.ShowDialogTracked() != DialogResult.OK)
				return;
			DownloadSingleFileSafe(dlg.RemotePath, dlg.BaseDirectory);
		}
		catch (Exception ex)
		{
			Dialogs2.ReportException(ex);
		}
	}

	void OnQuickDownload(object sender, EventArgs e)
	{
		try
		{
			// Start-path fallback: the resolved path, then the remembered path, then "/". For
			// example, if the resolved path is null and nothing is remembered, the browser opens
			// at "/".
			string startupPath = SessionLauncher.ResolveSessionHost(terminalEmulatorControl1, _HostState.GetSession(), ref m_DestinationPath);
			if (startupPath == null)
				startupPath = m_DestinationPath;
			if (startupPath == null)
				startupPath = "/";

			remoteFileBrowser1.InitialPath = startupPath;
			string s = remoteFileBrowser1.SelectFile();

			if (s != null)
				DownloadSingleFileSafe(s, _HostState.localFolder);
		}
		catch (Exception ex)
		{
			Dialogs2.ReportException(ex);
		}
	}

	void OnUpload(object sender, EventArgs e)
	{
		try
		{
			UploadDialog dlg = new UploadDialog(new NameResolver(this.OpenRemoteFile));
			dlg.RemoteDirectory = SessionLauncher.ResolveSessionHost(terminalEmulatorControl1, _HostState.GetSession(), ref m_DestinationPath);

			ControlWithMargins(dlg);
			if (dlg.ShowDialogTracked() != DialogResult.OK)
				return;
			UploadSingleFileSafe(dlg.LocalPath, dlg.RemoteDirectory);
		}
		catch (Exception ex)
		{
			Dialogs2.ReportException(ex);
		}
	}

	/// <summary>
	/// Centers the form over this control, then clamps it between 0 and the primary screen's size.
	/// Example: a client area at (100,100) sized 800x600 has its center at (500,400), so a 600x400
	/// dialog lands at left 200, top 200. A top of -50 would become 0.
	/// </summary>
	void ControlWithMargins(Form ctrl)
	{
		Rectangle minBounds = this.RectangleToScreen(this.ClientRectangle);
		int midX = minBounds.Left + minBounds.Width / 2;
		int midY = minBounds.Top + minBounds.Height / 2;

		int left = midX - ctrl.Width / 2;
		int top = midY - ctrl.Height / 2;

		Rectangle screen = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
		if (top < 0)
			top = 0;
		else if (top > screen.Height - ctrl.Height)
			top = screen.Height - ctrl.Height;
		if (left < 0)
			left = 0;
		else if (left > screen.Width - ctrl.Width)
			left = screen.Width - ctrl.Width;

		ctrl.StartPosition = FormStartPosition.Manual;
		ctrl.Left = left;
		ctrl.Top = top;
	}

	private void OnDownloadDir(object sender, EventArgs e)
	{
		try
		{
			// The form is shown modeless. The boolean is false here and true in OnUploadDir; that
			// is the only difference between the two handlers.
			var ctrl = new DravidorWindowsIntegration.UploadOrDownloadDirectoryForm(_HostState.GetSession(), false);
			ctrl.LocalDirectoryName = _HostState.localFolder;
			ControlWithMargins(ctrl);
			ctrl.Show();
		}
		catch (Exception ex)
		{
			Dialogs2.ReportException(ex);
		}
	}

	private void OnUploadDir(object sender, EventArgs e)
	{
		try
		{
			var ctrl = new DravidorWindowsIntegration.UploadOrDownloadDirectoryForm(_HostState.GetSession(), true);
			ctrl.LocalDirectoryName = _HostState.localFolder;
			ControlWithMargins(ctrl);
			ctrl.Show();
		}
		catch (Exception ex)
		{
			Dialogs2.ReportException(ex);
		}
	}

	/// <summary>
	/// Resolver used by the dialogs and the browser. It opens a channel addressed as "host port" on
	/// the current session and returns null when no channel is created.
	/// </summary>
	private IRemoteFileSource OpenRemoteFile(string hostName, string port)
	{
		ShellChannel channel = _HostState.GetSession().OpenChannel(hostName + " " + port, null, ChannelOptions.Normal);
		if (channel != null)
			return new ChannelFileSource(channel);
		return null;
	}

	/// <summary>
	/// Only copy callbacks pass checkCancelRequest, and they throw before marshaling, so the
	/// worker's copy aborts. Calls from other threads re-post themselves without the cancel check.
	/// States: (0,1) starts a transfer with the bar at 0, (current,max) scales the bar, and (0,0)
	/// ends the transfer and restores the buttons.
	/// </summary>
	void UpdateProgress(long currentValue, long maxValue, Exception ex = null, bool checkCancelRequest = false)
	{
		if (m_CancelOperation & checkCancelRequest)
			throw new OperationCanceledException();

		if (InvokeRequired)
		{
			BeginInvoke(new ThreadStart(() => UpdateProgress(currentValue, maxValue, ex)));
			return;
		}

		try
		{
			// A maxValue of zero means finished; currentValue above maxValue is also treated as
			// not in progress.
			bool transferInProgress = (maxValue != 0) && (currentValue <= maxValue);
			m_CopyInProgress = transferInProgress;
			btnDownload.Visible = btnDownloadDir.Visible = btnQuickDownload.Visible = btnUpload.Visible = btnUploadDir.Visible = !transferInProgress;
			toolStripProgressBar1.Visible = btnCancel.Visible = transferInProgress;

			if (transferInProgress)
				toolStripProgressBar1.Value = (int)(currentValue * toolStripProgressBar1.Maximum / maxValue);

			// Cancellation ends the transfer quietly; other errors are shown.
			if (ex != null && !(ex is OperationCanceledException))
				Dialogs2.ReportException(ex);
		}
		catch { }
	}

	/// <summary>
	/// The progress state is set on the UI thread before the worker starts. The local path combines
	/// localDirectory with PathUtil2.ToFullPath of the remote path.
	/// </summary>
	void DownloadSingleFileSafe(string remoteFile, string localDirectory)
	{
		m_CancelOperation = false;
		UpdateProgress(0, 1);
		FocusProgress();
		new Thread(() => DownloadOrUploadFile(remoteFile, Path.Combine(localDirectory, PathUtil2.ToFullPath(remoteFile)), true)).Start();
	}

	void UploadSingleFileSafe(string localFile, string remoteDirectory)
	{
		m_CancelOperation = false;
		UpdateProgress(0, 1);
		FocusProgress();
		// The remote target is the directory plus "/" plus the file name, so C:\work\a.bin into
		// /home/u becomes /home/u/a.bin.
		new Thread(() => DownloadOrUploadFile(localFile, remoteDirectory + "/" + Path.GetFileName(localFile), false)).Start();
	}

	/// <summary>
	/// Maps the remote and write flags to four streams. A remote write receives maxSize, the source
	/// length. A local write creates or truncates the file. A local read shares ReadWrite, so files
	/// open elsewhere can still be read.
	/// </summary>
	Stream MyOpenStream(bool remote, bool write, string path, long maxSize = 0)
	{
		if (remote)
		{
			if (write)
				return _HostState.GetSession().CreateFileTransferStream(path, maxSize, default(DateTime), null);
			else
				return _HostState.GetSession().OpenSFTPStream(path);
		}

		if (write)
			return File.Open(path, FileMode.Create, FileAccess.Write);
		else
			return File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
	}

	/// <summary>
	/// Runs on the worker thread. The source opens first so its Length can size the destination.
	/// Both streams are disposed before completion is reported. Every outcome ends with
	/// UpdateProgress(0,0,...), which restores the toolbar.
	/// </summary>
	void DownloadOrUploadFile(string source, string destination, bool remoteToLocal)
	{
		try
		{
			using (var sourceStream = MyOpenStream(remoteToLocal, false, source))
			{
				using (var destStream = MyOpenStream(!remoteToLocal, true, destination, sourceStream.Length))
					StreamCopier.CopyStream(sourceStream, destStream, new StreamCopier.CopyProgressCallback(this.OnCopyProgress), -1);
			}

			this.UpdateProgress(0, 0);
		}
		catch (Exception ex)
		{
			this.UpdateProgress(0, 0, ex);
		}
	}

	void OnCopyProgress(long currentValue, long maxValue)
	{
		UpdateProgress(currentValue, maxValue, null, true);
	}

	protected override void OnSizeChanged(EventArgs e)
	{
		base.OnSizeChanged(e);
		FocusProgress();
	}

	private void OnToolbarLayoutChanged(object sender, EventArgs e)
	{
		FocusProgress();
	}

	/// <summary>
	/// Stretches the progress bar over the toolbar width that visible items leave, minus 20 px.
	/// Example: with an 862 px control and 46 px of other items, the bar becomes 796 px. A
	/// non-positive result leaves the bar unchanged.
	/// </summary>
	private void FocusProgress()
	{
		try
		{
			if (!m_CopyInProgress)
				return;

			int usedWidth = 0;
			foreach (ToolStripItem item in toolStrip1.Items)
				if (item != toolStripProgressBar1 && item.Visible)
					usedWidth += item.Width;

			int desiredWidth = this.Width - usedWidth - 20;
			if (desiredWidth > 0)
				toolStripProgressBar1.Width = desiredWidth;
		}
		catch { }
	}

	private void OnCancel(object sender, EventArgs e)
	{
		m_CancelOperation = true;
	}

	private void OnCaptureKeysClicked(object sender, EventArgs e)
	{
		btnCaptureKeys.Checked = !btnCaptureKeys.Checked;
		terminalEmulatorControl1.DirectKeyInput = btnCaptureKeys.Checked;
	}

	/// <summary>
	/// Installs CreateX11Client as the TCP factory of the whole connection, not just this channel.
	/// It is a no-op without a channel or connection.
	/// </summary>
	public static void AttachX11Forwarder(ShellChannel channel, Control ctrl)
	{
		if (channel == null)
			return;

		SshConnectionInfo session = channel.Connection;
		if (session == null)
			return;

		session.CreateTcpClient = CreateX11Client;
	}

	/// <summary>
	/// Tries localhost:6000 for 300 ms. On a timeout the pending connect is passed on, so the
	/// launcher can still use it. If EndConnect throws, the result is set to null and that attempt
	/// is not reused.
	/// </summary>
	public static TcpClient CreateX11Client()
	{
		TcpClient client = new TcpClient();
		Diagnostics2.Log.Info("Received X11 channel request. Trying localhost:6000...");
		IAsyncResult initialResult = client.BeginConnect("localhost", 6000, null, null);
		if (initialResult.AsyncWaitHandle.WaitOne(300, false) == true)
		{
			try
			{
				client.EndConnect(initialResult);
				return client;
			}
			catch (Exception ex)
			{
				initialResult = null;
				Diagnostics2.Log.Error(ex, "failed to open an X11 channel");
			}
		}

		Diagnostics2.Log.Info("No local X server running. Invoking location GUI...");
		return FindXServerClient(client, initialResult);
	}

	/// <summary>
	/// Runs on the UI thread. The dialog appears only when the configured X server path is empty or
	/// missing. Ignore with a connected client returns that client. Any result other than OK
	/// cancels. OK saves the chosen path, and save failures are ignored. Unless a client was
	/// returned or the user cancelled, the X server is then launched and awaited.
	/// </summary>
	static TcpClient FindXServerClient(TcpClient client, IAsyncResult initialResult)
	{
		bool cancelled = false;
		TcpClient returnedClient = AppHost.Invoke(() =>
		{
			try
			{
				string existingLocation = AppHost.ActionRunner.Settings.Common.Tools.XMingLocation;
				if (string.IsNullOrEmpty(existingLocation) || !File.Exists(existingLocation))
				{
					var ctrl = new XMingLocationDialog(client, initialResult, existingLocation);
					var res = ctrl.ShowDialogTracked();
					if (res == DialogResult.Ignore && client.Connected)
						return client;
					if (res != DialogResult.OK)
					{
						cancelled = true;
						return null;
					}

					existingLocation = ctrl.XServerLocation;
					if (!string.IsNullOrEmpty(existingLocation))
					{
						try
						{
							AppHost.ActionRunner.Settings.Common.Tools.XMingLocation = existingLocation;
							AppHost.ActionRunner.Settings.Save();
						}
						catch
						{
						}
					}
				}
			}
			catch
			{
			}

			return null;
		});
		if (returnedClient != null)
		{
			return returnedClient;
		}
		if (cancelled)
			return null;

		return XServerLauncher.LaunchXServer(client, initialResult);
	}

	private void OnOpenTerminalInNewTab(object sender, EventArgs e)
	{
		// SafeInvoke runs RemoveSessionKeyFile and handles any exception from it.
		Dialogs2.SafeInvoke(new Action(this.RemoveSessionKeyFile), false);
	}

	private void RemoveSessionKeyFile()
	{
		_HostState.RemoveTempKeyFile();
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
			components.Dispose();
		base.Dispose(disposing);
	}

	/// <summary>
	/// The toolbar starts disabled and the terminal hidden, so only the link label shows until a
	/// channel attaches. The progress bar Maximum of 1000 is the scale UpdateProgress uses.
	/// </summary>
	private void InitializeComponent()
	{
		this.components = new System.ComponentModel.Container();
		System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SshChannelToolControl));
		TerminalStyle terminalStyle1 = new TerminalStyle();
		this.toolStrip1 = new System.Windows.Forms.ToolStrip();
		this.btnDownload = new System.Windows.Forms.ToolStripButton();
		this.btnQuickDownload = new System.Windows.Forms.ToolStripButton();
		this.btnUpload = new System.Windows.Forms.ToolStripButton();
		this.btnDownloadDir = new System.Windows.Forms.ToolStripButton();
		this.btnUploadDir = new System.Windows.Forms.ToolStripButton();
		this.btnCaptureKeys = new System.Windows.Forms.ToolStripButton();
		this.btnOpenTerminal = new System.Windows.Forms.ToolStripButton();
		this.toolStripLabel1 = new System.Windows.Forms.ToolStripLabel();
		this.btnCancel = new System.Windows.Forms.ToolStripButton();
		this.toolStripProgressBar1 = new System.Windows.Forms.ToolStripProgressBar();
		this.terminalEmulatorControl1 = new TerminalEmulator();
		this.threadRunner1 = new ThreadRunner(this.components);
		this.linkLabel1 = new System.Windows.Forms.LinkLabel();
		this.remoteFileBrowser1 = new RemoteFileBrowser(this.components);
		this.toolStrip1.SuspendLayout();
		this.SuspendLayout();
		// 
		// toolStrip1
		// 
		this.toolStrip1.Enabled = false;
		this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.btnDownload,
			this.btnQuickDownload,
			this.btnUpload,
			this.btnDownloadDir,
			this.btnUploadDir,
			this.btnCaptureKeys,
			this.btnOpenTerminal,
			this.toolStripLabel1,
			this.btnCancel,
			this.toolStripProgressBar1});
		this.toolStrip1.Location = new System.Drawing.Point(0, 0);
		this.toolStrip1.Name = "toolStrip1";
		this.toolStrip1.Size = new System.Drawing.Size(862, 25);
		this.toolStrip1.TabIndex = 0;
		this.toolStrip1.Text = "toolStrip1";
		// 
		// btnDownload
		// 
		this.btnDownload.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
		this.btnDownload.Image = ((System.Drawing.Image)(resources.GetObject("btnDownload.Image")));
		this.btnDownload.ImageTransparentColor = System.Drawing.Color.Magenta;
		this.btnDownload.Name = "btnDownload";
		this.btnDownload.Size = new System.Drawing.Size(23, 22);
		this.btnDownload.Text = "Download a file";
		this.btnDownload.Click += new System.EventHandler(this.OnDownload);
		// 
		// btnQuickDownload
		// 
		this.btnQuickDownload.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
		this.btnQuickDownload.Image = ((System.Drawing.Image)(resources.GetObject("btnQuickDownload.Image")));
		this.btnQuickDownload.ImageTransparentColor = System.Drawing.Color.Magenta;
		this.btnQuickDownload.Name = "btnQuickDownload";
		this.btnQuickDownload.Size = new System.Drawing.Size(23, 22);
		this.btnQuickDownload.Text = "One-click download";
		this.btnQuickDownload.Click += new System.EventHandler(this.OnQuickDownload);
		// 
		// btnUpload
		// 
		this.btnUpload.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
		this.btnUpload.Image = ((System.Drawing.Image)(resources.GetObject("btnUpload.Image")));
		this.btnUpload.ImageTransparentColor = System.Drawing.Color.Magenta;
		this.btnUpload.Name = "btnUpload";
		this.btnUpload.Size = new System.Drawing.Size(23, 22);
		this.btnUpload.Text = "Upload a file";
		this.btnUpload.Click += new System.EventHandler(this.OnUpload);
		// 
		// btnDownloadDir
		// 
		this.btnDownloadDir.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
		this.btnDownloadDir.Image = ((System.Drawing.Image)(resources.GetObject("btnDownloadDir.Image")));
		this.btnDownloadDir.ImageTransparentColor = System.Drawing.Color.Magenta;
		this.btnDownloadDir.Name = "btnDownloadDir";
		this.btnDownloadDir.Size = new System.Drawing.Size(23, 22);
		this.btnDownloadDir.Text = "Download a directory";
		this.btnDownloadDir.Click += new System.EventHandler(this.OnDownloadDir);
		// 
		// btnUploadDir
		// 
		this.btnUploadDir.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
		this.btnUploadDir.Image = ((System.Drawing.Image)(resources.GetObject("btnUploadDir.Image")));
		this.btnUploadDir.ImageTransparentColor = System.Drawing.Color.Magenta;
		this.btnUploadDir.Name = "btnUploadDir";
		this.btnUploadDir.Size = new System.Drawing.Size(23, 22);
		this.btnUploadDir.Text = "Upload a directory";
		this.btnUploadDir.Click += new System.EventHandler(this.OnUploadDir);
		// 
		// btnCaptureKeys
		// 
		this.btnCaptureKeys.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
		this.btnCaptureKeys.Image = ((System.Drawing.Image)(resources.GetObject("btnCaptureKeys.Image")));
		this.btnCaptureKeys.ImageTransparentColor = System.Drawing.Color.Magenta;
		this.btnCaptureKeys.Name = "btnCaptureKeys";
		this.btnCaptureKeys.Size = new System.Drawing.Size(23, 22);
		this.btnCaptureKeys.Text = "Capture global key combinations (e.g. Ctrl-O)";
		this.btnCaptureKeys.Click += new System.EventHandler(this.OnCaptureKeysClicked);
		// 
		// btnOpenTerminal
		// 
		this.btnOpenTerminal.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
		this.btnOpenTerminal.Image = ((System.Drawing.Image)(resources.GetObject("btnOpenTerminal.Image")));
		this.btnOpenTerminal.ImageTransparentColor = System.Drawing.Color.Magenta;
		this.btnOpenTerminal.Name = "btnOpenTerminal";
		this.btnOpenTerminal.Size = new System.Drawing.Size(23, 22);
		this.btnOpenTerminal.Text = "Open another SSH session in a separate window";
		this.btnOpenTerminal.Click += new System.EventHandler(this.OnOpenTerminalInNewTab);
		// 
		// toolStripLabel1
		// 
		this.toolStripLabel1.Name = "toolStripLabel1";
		this.toolStripLabel1.Overflow = System.Windows.Forms.ToolStripItemOverflow.Never;
		this.toolStripLabel1.Size = new System.Drawing.Size(39, 22);
		this.toolStripLabel1.Text = "Ready";
		this.toolStripLabel1.Visible = false;
		this.toolStripLabel1.TextChanged += new System.EventHandler(this.OnToolbarLayoutChanged);
		// 
		// btnCancel
		// 
		this.btnCancel.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
		this.btnCancel.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
		this.btnCancel.Image = ((System.Drawing.Image)(resources.GetObject("btnCancel.Image")));
		this.btnCancel.ImageTransparentColor = System.Drawing.Color.Magenta;
		this.btnCancel.Name = "btnCancel";
		this.btnCancel.Overflow = System.Windows.Forms.ToolStripItemOverflow.Never;
		this.btnCancel.Size = new System.Drawing.Size(23, 22);
		this.btnCancel.Text = "Cancel";
		this.btnCancel.Visible = false;
		this.btnCancel.Click += new System.EventHandler(this.OnCancel);
		// 
		// toolStripProgressBar1
		// 
		this.toolStripProgressBar1.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
		this.toolStripProgressBar1.AutoSize = false;
		this.toolStripProgressBar1.Maximum = 1000;
		this.toolStripProgressBar1.Name = "toolStripProgressBar1";
		this.toolStripProgressBar1.Overflow = System.Windows.Forms.ToolStripItemOverflow.Never;
		this.toolStripProgressBar1.Size = new System.Drawing.Size(200, 22);
		this.toolStripProgressBar1.Visible = false;
		// 
		// terminalEmulatorControl1
		// 
		this.terminalEmulatorControl1.AutoScroll = true;
		this.terminalEmulatorControl1.BackColor = System.Drawing.Color.Black;
		this.terminalEmulatorControl1.BellMode = ManagedLibSSH2.Settings.BeepMode.None;
		this.terminalEmulatorControl1.WaveFilePath = null;
		this.terminalEmulatorControl1.TextColor = System.Drawing.Color.White;
		this.terminalEmulatorControl1.DirectKeyInput = false;
		this.terminalEmulatorControl1.HighlightBounds = new System.Drawing.Rectangle(0, 0, 0, 0);
		this.terminalEmulatorControl1.ColumnMode = true;
		this.terminalEmulatorControl1.Dock = System.Windows.Forms.DockStyle.Fill;
		this.terminalEmulatorControl1.ResizeDeferred = false;
		this.terminalEmulatorControl1.Font = new System.Drawing.Font("Courier New", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
		this.terminalEmulatorControl1.ForeColor = System.Drawing.Color.LightGray;
		this.terminalEmulatorControl1.SelectionDisabled = true;
		this.terminalEmulatorControl1.CaretHidden = false;
		this.terminalEmulatorControl1.LayoutSuspended = true;
		this.terminalEmulatorControl1.HorizontalScrollVisible = true;
		this.terminalEmulatorControl1.SystemKeysEnabled = false;
		this.terminalEmulatorControl1.ShowLineNumbers = true;
		this.terminalEmulatorControl1.TopLine = 0;
		this.terminalEmulatorControl1.Location = new System.Drawing.Point(0, 25);
		this.terminalEmulatorControl1.Style = terminalStyle1;
		this.terminalEmulatorControl1.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
		this.terminalEmulatorControl1.Name = "terminalEmulatorControl1";
		this.terminalEmulatorControl1.NewLineText = null;
		this.terminalEmulatorControl1.OverwriteMode = false;
		this.terminalEmulatorControl1.CenteredMode = false;
		this.terminalEmulatorControl1.Size = new System.Drawing.Size(862, 338);
		this.terminalEmulatorControl1.TabIndex = 15;
		this.terminalEmulatorControl1.TabSize = 4;
		this.terminalEmulatorControl1.Visible = false;
		this.terminalEmulatorControl1.VerticalScrollVisible = true;
		this.terminalEmulatorControl1.UiInvoker = this.threadRunner1;
		this.terminalEmulatorControl1.ScreenChanged += new TerminalEmulator.ScreenChangedHandler(this.OnScreenChanged);
		this.terminalEmulatorControl1.DataSent += new TerminalInputHandler(this.OnDataSent);
		// 
		// linkLabel1
		// 
		this.linkLabel1.Dock = System.Windows.Forms.DockStyle.Fill;
		this.linkLabel1.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
		this.linkLabel1.Location = new System.Drawing.Point(0, 0);
		this.linkLabel1.Name = "linkLabel1";
		this.linkLabel1.Size = new System.Drawing.Size(862, 363);
		this.linkLabel1.TabIndex = 16;
		this.linkLabel1.TabStop = true;
		this.linkLabel1.Text = "Click here to open a new shell";
		this.linkLabel1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
		this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.OnLinkClicked);
		// 
		// remoteFileBrowser1
		// 
		this.remoteFileBrowser1.Description = null;
		this.remoteFileBrowser1.InitialPath = null;
		this.remoteFileBrowser1.Filter = null;
		this.remoteFileBrowser1.ResolveSource += new NameResolver(this.OpenRemoteFile);
		// 
		// SshChannelToolControl
		// 
		this.Controls.Add(this.terminalEmulatorControl1);
		this.Controls.Add(this.toolStrip1);
		this.Controls.Add(this.linkLabel1);
		this.Name = "SSHChannelToolControl";
		this.Size = new System.Drawing.Size(862, 363);
		this.Text = "SSH Console";
		this.toolStrip1.ResumeLayout(false);
		this.toolStrip1.PerformLayout();
		this.ResumeLayout(false);
		this.PerformLayout();
	}
}
