using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using VisualTTY;

/// <summary>
/// One signed-in SSH connection to a host described by <see cref="SSHConnectionSettings"/>: commands
/// run over its exec channels and files move over its SFTP channel, which is opened on first use.
/// Interactive channels (<see cref="ShellChannel"/>) come from a second, native session to the same
/// host, port and user, signed in the same way, that is also opened on first use.
/// </summary>
public class SshConnectionInfo : IDisposable
{
	public const int DefaultPort = 22;

	public readonly SSHConnectionSettings Settings;
	readonly SshClient _Client;
	readonly ConnectionInfo _ConnectionInfo;
	readonly object _SftpLock = new object();
	SftpClient _Sftp;
	bool _Disposed;
	readonly string _Host;
	readonly int _Port;
	readonly string _Password;
	readonly string _KeyFile;
	readonly object _ChannelLock = new object();
	FileSystemProvider _ChannelSession;

	/// <summary>
	/// The delays kept between PTY requests on this connection's channels; null keeps none.
	/// </summary>
	public FileSystemProvider.PtyTiming PtyTiming;

	/// <summary>
	/// Opens the local connection that an X11 channel of this connection is forwarded to (the SSH
	/// console hands in one that finds or starts the X server); null when none was handed in.
	/// </summary>
	public Func<TcpClient> CreateTcpClient;

	int _Users;
	DateTime _LastUsed = DateTime.Now;

	/// <summary>
	/// A runner of a connection pool takes the connection (Acquire) and lets it go when disposed
	/// (Release); ConnectionPool.CleanupIdleSessions closes a connection that nobody used for long.
	/// </summary>
	internal void Acquire()
	{
		lock (_ChannelLock)
			_Users++;
	}

	internal void Release()
	{
		lock (_ChannelLock)
		{
			if (_Users > 0)
				_Users--;
			_LastUsed = DateTime.Now;
		}
	}

	internal bool IsIdleFor(TimeSpan time)
	{
		lock (_ChannelLock)
			return _Users == 0 && DateTime.Now - _LastUsed >= time;
	}
	IntPtr _NativeSession;
	Socket _NativeSocket;
	static readonly object _InitLock = new object();
	static bool _NativeInitialized;

	/// <summary>
	/// The settings' host name may carry a port ("host:2222"). The password signs in with the
	/// Password type and unlocks the key file with the key types.
	/// </summary>
	public SshConnectionInfo(SSHConnectionSettings settings, string password)
	{
		Settings = settings ?? throw new ArgumentNullException("settings");
		string host = SSHConnectionSettings.StripPortNumber(settings.HostName);
		int port = DefaultPort;
		int idx = settings.HostName.IndexOf(':');
		if (idx != -1 && !int.TryParse(settings.HostName.Substring(idx + 1), out port))
			throw new Exception("Invalid port number in " + settings.HostName);

		_Host = host;
		_Port = port;
		_Password = password;
		AuthenticationMethod method;
		if (settings.AuthenticationType == AuthType.Password)
			method = new PasswordAuthenticationMethod(settings.UserName, password ?? "");
		else
		{
			string keyFile = settings.ExplicitKeyFile;
			if (string.IsNullOrEmpty(keyFile))
				keyFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", "id_rsa");
			_KeyFile = keyFile;
			var key = string.IsNullOrEmpty(password) ? new PrivateKeyFile(keyFile) : new PrivateKeyFile(keyFile, password);
			method = new PrivateKeyAuthenticationMethod(settings.UserName, key);
		}

		_ConnectionInfo = new ConnectionInfo(host, port, settings.UserName, method);
		_Client = new SshClient(_ConnectionInfo);
		if (settings.KeepaliveInterval > 0)
			_Client.KeepAliveInterval = TimeSpan.FromSeconds(settings.KeepaliveInterval);
	}

	public string HostName => Settings.HostName;
	public string UserName => Settings.UserName;

	public bool IsConnected => !_Disposed && _Client.IsConnected;

	/// <summary>
	/// Signs in; an unreachable host, a refused key or password throws.
	/// </summary>
	public void Connect()
	{
		_Client.Connect();
	}

	/// <summary>
	/// A signed-in connection to the host, or null (the reason goes to the log) when it cannot be
	/// reached or refuses the sign-in.
	/// </summary>
	public static SshConnectionInfo TryConnect(SSHConnectionSettings settings)
	{
		var connection = new SshConnectionInfo(settings, settings.EncryptedSavedPassword == null ? null : System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(settings.EncryptedSavedPassword, null, System.Security.Cryptography.DataProtectionScope.CurrentUser)));
		try
		{
			connection.Connect();
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "cannot connect to " + settings.HostName);
			connection.Dispose();
			return null;
		}
		settings.UpdateLastConnectionTime();
		return connection;
	}

	/// <summary>
	/// Starts a command on the host. Its output streams are read by the caller; disposing the
	/// command closes its channel.
	/// </summary>
	public SshCommand CreateCommand(string commandText)
	{
		if (!IsConnected)
			throw new Exception("Not connected to " + HostName);
		return _Client.CreateCommand(commandText);
	}

	/// <summary>
	/// Runs a command to its end and returns the lines of its output. With checkExitCode, a command
	/// that exits with a non-zero code gives null. Lines of its error output go to the handler when
	/// one is given.
	/// </summary>
	public System.Collections.Generic.List<string> RunCommand(string commandText, bool checkExitCode, OutputLineHandler errorLineHandler)
	{
		using (SshCommand command = CreateCommand(commandText))
		{
			string output = command.Execute();
			if (errorLineHandler != null)
				foreach (string line in SplitLines(command.Error))
					errorLineHandler(line, ZalmeZa.Building.OutputLineType.RawStderr);
			if (checkExitCode && command.ExitStatus != 0)
				return null;
			return SplitLines(output);
		}
	}

	static System.Collections.Generic.List<string> SplitLines(string text)
	{
		var lines = new System.Collections.Generic.List<string>((text ?? "").Replace("\r\n", "\n").Split('\n'));
		// The text ends with a newline; it starts no further line.
		if (lines.Count > 0 && lines[lines.Count - 1] == "")
			lines.RemoveAt(lines.Count - 1);
		return lines;
	}

	EnvironmentVariables? _VariableSyntax;

	/// <summary>
	/// How the user's login shell on the host sets variables: csh and tcsh with setenv, the other
	/// shells with export. Asked once, on first use.
	/// </summary>
	public EnvironmentVariables VariableSyntax
	{
		get
		{
			if (!_VariableSyntax.HasValue)
			{
				string shell = RunCommand("echo $SHELL", false, null)?.FirstOrDefault()?.Trim();
				_VariableSyntax = shell != null && shell.EndsWith("csh") ? EnvironmentVariables.CShell : EnvironmentVariables.Default;
			}
			return _VariableSyntax.Value;
		}
	}

	/// <summary>
	/// Opens an interactive shell on a pseudo-terminal of the given type and size; the modes are
	/// RFC 4254 terminal modes (none: the server's defaults).
	/// </summary>
	public ShellStream CreateShellStream(string terminalName, int columns, int lines, System.Collections.Generic.IDictionary<Renci.SshNet.Common.TerminalModes, uint> modes)
	{
		if (!IsConnected)
			throw new Exception("Not connected to " + HostName);
		return _Client.CreateShellStream(terminalName, (uint)columns, (uint)lines, 0, 0, 65536, modes);
	}

	/// <summary>
	/// Sends an SSH keep-alive message; a broken connection throws.
	/// </summary>
	public void SendKeepAlive()
	{
		_Client.SendKeepAlive();
	}

	/// <summary>
	/// Raised (on a background thread) when the connection fails after it was signed in.
	/// </summary>
	public event EventHandler<Renci.SshNet.Common.ExceptionEventArgs> ConnectionLost
	{
		add { _Client.ErrorOccurred += value; }
		remove { _Client.ErrorOccurred -= value; }
	}

	SftpClient Sftp
	{
		get
		{
			lock (_SftpLock)
			{
				if (_Sftp == null || !_Sftp.IsConnected)
				{
					_Sftp?.Dispose();
					_Sftp = new SftpClient(_ConnectionInfo);
					_Sftp.Connect();
				}
				return _Sftp;
			}
		}
	}

	/// <summary>
	/// Opens a remote file for reading; a missing file throws.
	/// </summary>
	public SourceStream OpenSFTPStream(string remotePath)
	{
		SftpFileStream stream = Sftp.Open(remotePath, FileMode.Open, FileAccess.Read);
		return new SourceStream(stream, remotePath);
	}

	/// <summary>
	/// Creates (or truncates) a remote file for writing. A given time becomes its modification time
	/// and a given mode its permissions, both once the stream is closed.
	/// </summary>
	public DestinationStream CreateFileTransferStream(string remotePath, long expectedSize, DateTime modificationTime, int? mode)
	{
		SftpClient sftp = Sftp;
		SftpFileStream stream = sftp.Open(remotePath, FileMode.Create, FileAccess.Write);
		return new DestinationStream(stream, remotePath, expectedSize, () =>
		{
			if (modificationTime == default(DateTime) && !mode.HasValue)
				return;
			SftpFileAttributes attributes = sftp.GetAttributes(remotePath);
			if (modificationTime != default(DateTime))
				attributes.LastWriteTime = modificationTime;
			if (mode.HasValue)
				attributes.SetPermissions(Convert.ToInt16(Convert.ToString(mode.Value, 8)));
			sftp.SetAttributes(remotePath, attributes);
		});
	}

	public bool FileExists(string remotePath)
	{
		try
		{
			return Sftp.GetAttributes(remotePath).IsRegularFile;
		}
		catch (Renci.SshNet.Common.SftpPathNotFoundException)
		{
			return false;
		}
	}

	public bool DirectoryExists(string remotePath)
	{
		try
		{
			return Sftp.GetAttributes(remotePath).IsDirectory;
		}
		catch (Renci.SshNet.Common.SftpPathNotFoundException)
		{
			return false;
		}
	}

	/// <summary>
	/// Creates the directory and the missing directories above it.
	/// </summary>
	public void CreateDirectory(string remotePath)
	{
		string path = remotePath.Replace('\\', '/').TrimEnd('/');
		if (path == "" || DirectoryExists(path))
			return;
		int idx = path.LastIndexOf('/');
		if (idx > 0)
			CreateDirectory(path.Substring(0, idx));
		Sftp.CreateDirectory(path);
	}

	public void DeleteFile(string remotePath)
	{
		Sftp.DeleteFile(remotePath);
	}

	public SftpFileAttributes GetAttributes(string remotePath)
	{
		return Sftp.GetAttributes(remotePath);
	}

	public System.Collections.Generic.IEnumerable<ISftpFile> ListDirectory(string remotePath)
	{
		return Sftp.ListDirectory(remotePath);
	}

	/// <summary>
	/// The native session that interactive channels run on: connected, signed in and set
	/// non-blocking on first use; a refused sign-in throws.
	/// </summary>
	public FileSystemProvider ChannelSession
	{
		get
		{
			lock (_ChannelLock)
			{
				if (_Disposed)
					throw new ObjectDisposedException(HostName);
				if (_ChannelSession == null)
					_ChannelSession = OpenChannelSession();
				return _ChannelSession;
			}
		}
	}

	FileSystemProvider OpenChannelSession()
	{
		lock (_InitLock)
		{
			if (!_NativeInitialized)
			{
				int initResult = Libssh2Native.libssh2_init(0);
				if (initResult != 0)
					throw new Libssh2Error(initResult);
				_NativeInitialized = true;
			}
		}

		var client = new TcpClient();
		client.Connect(_Host, _Port);
		Socket socket = client.Client;
		IntPtr session = Libssh2Native.libssh2_session_init_ex(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
		if (session == IntPtr.Zero)
		{
			socket.Dispose();
			throw new Exception("Cannot create an SSH session for " + HostName);
		}
		// Non-blocking from the start: RunBlocking waits for the socket itself.
		Libssh2Native.libssh2_session_set_blocking(session, 0);
		var provider = new FileSystemProvider(session, socket) { Connection = this };
		provider.MinimumPtyRequestInterval = PtyTiming?.MinimalDelay ?? 0;
		provider.ExtraPtyRequestDelay = PtyTiming?.ExtraDelay ?? 0;
		try
		{
			IntPtr handle = socket.Handle;
			int result = provider.RunBlocking(() => Libssh2Native.libssh2_session_handshake(session, handle), (int)_ConnectionInfo.Timeout.TotalMilliseconds);
			if (result != 0)
				throw new Libssh2Error(result);

			string user = Settings.UserName ?? "";
			uint userLength = (uint)System.Text.Encoding.UTF8.GetByteCount(user);
			if (Settings.AuthenticationType == AuthType.Password)
			{
				string password = _Password ?? "";
				result = provider.RunBlocking(() => Libssh2Native.libssh2_userauth_password_ex(session, user, userLength, password, (uint)System.Text.Encoding.UTF8.GetByteCount(password), IntPtr.Zero));
			}
			else
			{
				string publicKey = File.Exists(_KeyFile + ".pub") ? _KeyFile + ".pub" : null;
				result = provider.RunBlocking(() => Libssh2Native.libssh2_userauth_publickey_fromfile_ex(session, user, userLength, publicKey, _KeyFile, _Password ?? ""));
			}
			if (result != 0)
				throw new Libssh2Error(result);
		}
		catch
		{
			provider.RunBlocking(() => Libssh2Native.libssh2_session_free(session), 1000);
			socket.Dispose();
			throw;
		}
		_NativeSession = session;
		_NativeSocket = socket;
		return provider;
	}

	/// <summary>
	/// Opens a channel on the native session and starts the command on it (the user's shell for a
	/// null command), in a terminal of the given type unless that is null.
	/// </summary>
	public ShellChannel OpenChannel(string command, string terminalType, ChannelOptions mode)
	{
		return ChannelSession.OpenChannel(command, terminalType, mode);
	}

	public override string ToString() => Settings.DisplayName;

	public void Dispose()
	{
		if (_Disposed)
			return;
		_Disposed = true;
		lock (_SftpLock)
			_Sftp?.Dispose();
		lock (_ChannelLock)
		{
			if (_ChannelSession != null)
			{
				IntPtr session = _NativeSession;
				var provider = _ChannelSession;
				provider.Close(() =>
				{
					// Blocking again, so that the goodbye and the freeing complete in one call each.
					Libssh2Native.libssh2_session_set_blocking(session, 1);
					Libssh2Native.libssh2_session_disconnect_ex(session, Libssh2Native.SSH_DISCONNECT_BY_APPLICATION, "closed", "");
					Libssh2Native.libssh2_session_free(session);
				});
				_NativeSocket.Dispose();
				_ChannelSession = null;
			}
		}
		_Client.Dispose();
	}
}
