using System;
using System.Collections.Generic;
using Dravidor.GUI.Portable.Legacy;
using VisualTTY;
using ZalmeZa.Commands;

/// <summary>
/// Keeps one signed-in SSH connection per host and user, and hands out command runners over it.
/// A runner that is disposed leaves the pooled connection open; disposing the pool closes them
/// all. A connection that has dropped is replaced on the next request.
/// </summary>
public class ConnectionPool : IDisposable
{
	readonly SshSettingsStore _Store;
	readonly Dictionary<string, SshConnectionInfo> _Connections = new Dictionary<string, SshConnectionInfo>(StringComparer.InvariantCultureIgnoreCase);

	public ConnectionPool(SshSettingsStore store)
	{
		_Store = store;
	}

	public SshSettingsStore SshSettingsStore => _Store;

	/// <summary>
	/// The delays between PTY requests that the user's SSH settings ask for, kept on every
	/// connection that the pool opens from now on; null keeps none.
	/// </summary>
	public FileSystemProvider.PtyTiming PtySettings { get; set; }

	/// <summary>
	/// Synchronizes directories with the pool's hosts.
	/// </summary>
	public readonly FileTransfer FileTransfer = new FileTransfer();

	/// <summary>
	/// Tells runners of the same connection apart from others: "user@host" for a remote host, an
	/// empty string for this computer.
	/// </summary>
	public string GetConnectionKey(RemoteHostSettings host)
	{
		if (!RemoteHostSettings.IsValid(host))
			return "";
		return GetUserName(host) + "@" + host.HostName;
	}

	/// <summary>
	/// The user name given for the host, or else the one its stored SSH settings name.
	/// </summary>
	public string GetUserName(RemoteHostSettings host)
	{
		if (!string.IsNullOrEmpty(host.UserName))
			return host.UserName;
		return _Store.FindSSHSettingsForHost(host.HostName, null)?.UserName;
	}

	/// <summary>
	/// A runner for the host: this computer when no host is given, the distribution's runner
	/// (CommandRunnerBase.CreateForDistro) for a Linux subsystem host, an SSH host otherwise (it must
	/// be among the stored hosts). Connecting reports its progress to the reporter, if any; a host
	/// that cannot be reached throws.
	/// </summary>
	public CommandRunner2 Connect(RemoteHostSettings host, ConnectionMode mode, IItemizedProgressReporter progress)
	{
		if (!RemoteHostSettings.IsValid(host))
			return CommandRunner2.CreateLocal();
		if (host.Transport == TransportType.LinuxSubsystem)
			return new CommandRunner2(CommandRunnerBase.CreateForDistro(new ExecutionContext(host.HostName)), host, false);
		if (host.Transport != TransportType.SSH)
			throw new NotSupportedException("Connections over " + host.Transport + " are not supported for " + host.HostName);

		SSHConnectionSettings settings = _Store.FindSSHSettingsForHost(host.HostName, host.UserName) ?? throw new Exception("No SSH connection is set up for " + host);
		progress?.ReportTaskProgress("Connecting to " + settings.DisplayName + "...");

		if (mode == ConnectionMode.Terminal)
			return new CommandRunner2(new FileSystemHost(OpenConnection(settings, PtySettings), true), host, false);

		string key = GetConnectionKey(host);
		SshConnectionInfo connection;
		lock (_Connections)
		{
			if (!_Connections.TryGetValue(key, out connection) || !connection.IsConnected)
			{
				connection?.Dispose();
				connection = OpenConnection(settings, PtySettings);
				_Connections[key] = connection;
			}
			connection.Acquire();
		}
		return new CommandRunner2(new FileSystemHost(connection, false), host, false);
	}

	static SshConnectionInfo OpenConnection(SSHConnectionSettings settings, FileSystemProvider.PtyTiming ptyTiming)
	{
		var connection = new SshConnectionInfo(settings, null) { PtyTiming = ptyTiming };
		try
		{
			connection.Connect();
		}
		catch
		{
			connection.Dispose();
			throw;
		}
		settings.UpdateLastConnectionTime();
		return connection;
	}

	/// <summary>
	/// Closes the pooled connections that no runner has used for the given number of minutes (the
	/// IDE calls this on a timer with the user's SSH session cleanup timeout).
	/// </summary>
	public void CleanupIdleSessions(int timeoutMinutes)
	{
		var idle = new List<SshConnectionInfo>();
		lock (_Connections)
		{
			foreach (var entry in new List<KeyValuePair<string, SshConnectionInfo>>(_Connections))
			{
				if (entry.Value.IsIdleFor(TimeSpan.FromMinutes(timeoutMinutes)))
				{
					_Connections.Remove(entry.Key);
					idle.Add(entry.Value);
				}
			}
		}
		foreach (var connection in idle)
			connection.Dispose();
	}

	public void Dispose()
	{
		lock (_Connections)
		{
			foreach (var connection in _Connections.Values)
				connection.Dispose();
			_Connections.Clear();
		}
	}
}
