using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using VisualGDBExtensibility;
using VisualTTY;

namespace ManagedLibSSH2
{
	/// <summary>
	/// A signed-in SSH connection of the terminal program: its shells, commands and the traffic
	/// that went through them.
	/// </summary>
	public class SSHSession : IDisposable
	{
		public readonly SshConnectionInfo Connection;
		long _Sent, _Received;
		EnvironmentVariables? _SetenvSyntax;
		bool _Disposed;

		/// <summary>
		/// Supplies the local X server connection for X11 channels that the host forwards.
		/// </summary>
		public Func<TcpClient> ProvideForwardedX11Channel;

		/// <summary>
		/// Raised once, on a background thread, when the connection breaks.
		/// </summary>
		public event EventHandler Disconnected;

		public SSHSession(SshConnectionInfo connection)
		{
			Connection = connection ?? throw new ArgumentNullException(nameof(connection));
			connection.ConnectionLost += (s, e) => RaiseDisconnected();
		}

		/// <summary>
		/// Signs in to the host of the settings (the password also unlocks a key file).
		/// </summary>
		public static SSHSession Connect(SSHConnectionSettings settings, string password)
		{
			var connection = new SshConnectionInfo(settings, password);
			try
			{
				connection.Connect();
			}
			catch
			{
				connection.Dispose();
				throw;
			}
			return new SSHSession(connection);
		}

		public SSHConnectionSettings Settings => Connection.Settings;

		void RaiseDisconnected()
		{
			if (_Disposed)
				return;
			var handler = Interlocked.Exchange(ref Disconnected, null);
			handler?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// A shell on a pseudo-terminal; a given command is typed into it once it opens.
		/// </summary>
		public SSHChannel StartShell(string command, string terminalType, TerminalMode mode)
		{
			return new SSHChannel(this, terminalType, command, mode);
		}

		public SSHChannel CreateShellOrCommand(string command, string terminalType)
		{
			return StartShell(command, terminalType, TerminalMode.Raw);
		}

		/// <summary>
		/// Runs a command (in the given directory, if any) without a terminal; its output is read
		/// from the channel's OutputStream.
		/// </summary>
		public SSHChannel ExecuteCommand(string command, string workingDirectory, CommandFlags flags)
		{
			if (!string.IsNullOrEmpty(workingDirectory))
				command = "cd " + QuoteArgument(workingDirectory) + " && " + command;
			if ((flags & CommandFlags.RunAsRoot) != 0)
				command = "sudo -n sh -c " + QuoteArgument(command);
			return new SSHChannel(this, Connection.CreateCommand(command));
		}

		/// <summary>
		/// Runs a command and returns its output lines; null when requireSuccess is set and the
		/// command ends with a nonzero exit code.
		/// </summary>
		public List<string> RunCommandAndGetOutput(string command, bool requireSuccess, string workingDirectory)
		{
			using (var channel = ExecuteCommand(command, workingDirectory, CommandFlags.None))
			{
				var lines = new List<string>();
				using (var reader = new StreamReader(channel.OutputStream))
				{
					string line;
					while ((line = reader.ReadLine()) != null)
						lines.Add(line);
				}
				if (requireSuccess && channel.ExitCode != 0)
					return null;
				return lines;
			}
		}

		public static string QuoteArgument(string value) => "'" + (value ?? "").Replace("'", "'\\''") + "'";

		/// <summary>
		/// Read once from the login shell's name: csh and tcsh use setenv, the others export.
		/// </summary>
		public EnvironmentVariables SetenvSyntax
		{
			get
			{
				if (_SetenvSyntax == null)
				{
					string shell = null;
					try
					{
						var output = RunCommandAndGetOutput("echo $SHELL", false, null);
						shell = output.Count > 0 ? output[0] : null;
					}
					catch
					{
					}
					_SetenvSyntax = shell != null && shell.EndsWith("csh") ? EnvironmentVariables.CShell : EnvironmentVariables.Default;
				}
				return _SetenvSyntax.Value;
			}
		}

		public struct BandwidthStatistics
		{
			public long TotalSent, TotalReceived;
		}

		public BandwidthStatistics GetBandwidthStatistics() => new BandwidthStatistics { TotalSent = Interlocked.Read(ref _Sent), TotalReceived = Interlocked.Read(ref _Received) };

		internal void CountSent(long count) => Interlocked.Add(ref _Sent, count);
		internal void CountReceived(long count) => Interlocked.Add(ref _Received, count);

		/// <summary>
		/// A failed keep-alive means the connection is gone: the session reports it as disconnected
		/// and the exception is passed on.
		/// </summary>
		public void SendKeepAlive()
		{
			try
			{
				Connection.SendKeepAlive();
			}
			catch
			{
				RaiseDisconnected();
				throw;
			}
			if (!Connection.IsConnected)
				RaiseDisconnected();
		}

		public void Dispose()
		{
			if (_Disposed)
				return;
			_Disposed = true;
			Connection.Dispose();
		}
	}
}
