using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using MeldeTia.Tools;
using Renci.SshNet;
using VisualGDBExtensibility;
using ZalmeZa.Building;
using ZalmeZa.Commands;

/// <summary>
/// An SSH host as command target: commands run in the user's shell over exec channels of the
/// connection, files move over its SFTP channel, and environment values are left for that shell to
/// expand (${NAME}).
/// </summary>
public class FileSystemHost : ConnectionTarget
{
	public readonly SshConnectionInfo Connection;
	readonly bool _OwnsConnection;

	/// <summary>
	/// A host that owns its connection closes it when disposed; a shared one (from a connection
	/// pool) leaves it open for the other users.
	/// </summary>
	/// <summary>
	/// True for a host opened for a terminal (it owns a connection of its own).
	/// </summary>
	public bool Terminal => _OwnsConnection;

	public FileSystemHost(SshConnectionInfo connection, bool ownsConnection)
	{
		Connection = connection ?? throw new ArgumentNullException("connection");
		_OwnsConnection = ownsConnection;
	}

	/// <summary>
	/// False once the connection has dropped; the runner that uses this host must then connect
	/// again.
	/// </summary>
	public bool TestConnection() => Connection.IsConnected;

	/// <summary>
	/// Quotes a value for the shell with single quotes; "it's" becomes 'it'\''s'.
	/// </summary>
	static string QuoteLiteral(string s) => "'" + s.Replace("'", "'\\''") + "'";

	/// <summary>
	/// Quotes a value in double quotes, keeping ${NAME} references for the shell to expand.
	/// </summary>
	static string QuoteExpandable(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("`", "\\`") + "\"";

	/// <summary>
	/// The text that the remote shell runs: the environment's setup files are sourced and its
	/// records exported, then the command runs in the working directory (through sudo when root
	/// is required). Example: PATH="/opt/tc/bin:${PATH}" in /src gives
	/// export PATH="/opt/tc/bin:${PATH}" &amp;&amp; cd '/src' &amp;&amp; make all.
	/// </summary>
	internal static string BuildCommandLine(string command, string arguments, string workingDirectory, ModifiedEnvirionment environment, CommandFlags flags)
	{
		var result = new StringBuilder();
		foreach (var file in (environment?.EnvironmentSetupFiles).EnsureNotNull())
			result.Append(". " + QuoteLiteral(file) + " && ");
		foreach (var record in (environment?.Records).EnsureNotNull())
		{
			if (string.IsNullOrEmpty(record?.VariableName))
				continue;
			result.Append("export " + record.VariableName + "=" + QuoteExpandable(record.Value ?? "") + " && ");
		}
		if (!string.IsNullOrEmpty(workingDirectory))
			result.Append("cd " + QuoteLiteral(workingDirectory) + " && ");
		if ((flags & CommandFlags.RunAsRoot) != 0)
			result.Append("sudo -n ");
		result.Append(command);
		if (!string.IsNullOrEmpty(arguments))
			result.Append(" " + arguments);
		return result.ToString();
	}

	public CommandChannel StartProcess(ILineListener listener, string command, string arguments, string workingDirectory, ExpandedEnvironment environment, CommandFlags flags)
	{
		return Start(listener, null, command, arguments, workingDirectory, environment, flags);
	}

	/// <summary>
	/// The terminal that programs started in a pseudo-terminal get (ShellCommandBuilder asks for the
	/// same type for RunInTerminal commands).
	/// </summary>
	public ProcessTerminalSettings GetTerminalSettings() => new ProcessTerminalSettings("xterm");

	/// <summary>
	/// Starts the command line in a pseudo-terminal of its own channel, in the working directory and
	/// with the environment's setup files and records; its output is read from the terminal's
	/// OutputStream, so the listener gets no lines.
	/// </summary>
	public PseudoTerminal StartPseudoTerminal(ILineListener listener, string commandLine, ZalmeZa.Documents.DocumentPath workingDirectory, ExpandedEnvironment environment, CommandFlags flags)
	{
		var channel = Connection.OpenChannel(BuildCommandLine(commandLine, null, workingDirectory.FullPath, environment, flags), GetTerminalSettings().TerminalType, ChannelOptions.Merge);
		return new PseudoTerminal(channel);
	}

	public IPipedProcess StartPipeProcess(DeviceTarget target, string command, string arguments, string workingDirectory, ExpandedEnvironment environment, CommandFlags flags)
	{
		return Start(null, target, command, arguments, workingDirectory, environment, flags);
	}

	RemoteProcess Start(ILineListener listener, DeviceTarget target, string command, string arguments, string workingDirectory, ExpandedEnvironment environment, CommandFlags flags)
	{
		SshCommand cmd;
		try
		{
			cmd = Connection.CreateCommand(BuildCommandLine(command, arguments, workingDirectory, environment, flags));
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "cannot start " + command + " on " + Connection.HostName);
			return null;
		}

		var process = new RemoteProcess(cmd, listener, target);
		try
		{
			process.Start();
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "cannot start " + command + " on " + Connection.HostName);
			process.Dispose();
			return null;
		}
		return process;
	}

	static string CombineRemotePath(string baseDirectory, string path)
	{
		path = path.Replace('\\', '/');
		if (string.IsNullOrEmpty(baseDirectory) || path.StartsWith("/"))
			return path;
		return baseDirectory.TrimEnd('/') + "/" + path;
	}

	static string GetRemoteDirectory(string path)
	{
		int idx = path.LastIndexOf('/');
		return idx <= 0 ? null : path.Substring(0, idx);
	}

	public bool RunCopyScript(string baseDirectory, IEnumerable<FileMapping> files, IEnumerable<MemoryUploadedFile> memoryFiles, OutputLineHandler output, BoundsChangedHandler progress = null, TransferErrorHandler errorHandler = null)
	{
		var all = files.EnsureNotNull().Cast<QueuedUploadedFile>().Concat(memoryFiles.EnsureNotNull()).ToList();
		long totalKiB = all.Sum(f => SafeLength(f)) / 1024, doneKiB = 0;
		bool succeeded = true;

		for (int i = 0; i < all.Count; i++)
		{
			var file = all[i];
			try
			{
				string destination = CombineRemotePath(baseDirectory, file.RemotePath);
				string dir = GetRemoteDirectory(destination);
				if (dir != null)
					Connection.CreateDirectory(dir);
				long length = file.Length;
				using (var stream = Connection.CreateFileTransferStream(destination, length, default(DateTime), null))
					file.CopyTo(stream, null, length, null, null);
				doneKiB += length / 1024;
			}
			catch (Exception ex)
			{
				succeeded = false;
				output?.Invoke(string.Format("Cannot copy {0}: {1}", file.DisplayName, ex.Message), OutputLineType.Error);
				errorHandler?.Invoke(file.LocalPath, ex);
			}
			progress?.Invoke(i + 1, all.Count, doneKiB, totalKiB);
		}

		return succeeded;
	}

	static long SafeLength(QueuedUploadedFile file)
	{
		try
		{
			return file.Length;
		}
		catch
		{
			return 0;
		}
	}

	/// <summary>
	/// Runs tar on the host; its output lines go to the handler, and a non-zero exit code is an
	/// error made of them.
	/// </summary>
	public bool PackArchive(string directory, string resultFile, string mode, out string error, OutputLineHandler output)
	{
		using (SshCommand cmd = Connection.CreateCommand(string.Format("tar -{0}f {1} -C {2} .", mode, QuoteLiteral(resultFile), QuoteLiteral(directory))))
		{
			try
			{
				cmd.Execute();
			}
			catch (Exception ex)
			{
				error = ex.Message;
				return false;
			}

			var lines = (cmd.Result + cmd.Error).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToArray();
			foreach (var line in lines)
				output?.Invoke(line, OutputLineType.Raw);
			if (cmd.ExitStatus != 0)
			{
				error = string.Join("\n", lines);
				if (error == "")
					error = "tar exited with code " + cmd.ExitStatus;
				return false;
			}
		}

		error = null;
		return true;
	}

	public byte[] ReadFileHeader(string remotePath, int bytesToRead)
	{
		var result = new byte[bytesToRead];
		using (var stream = Connection.OpenSFTPStream(remotePath))
		{
			int done = 0;
			while (done < bytesToRead)
			{
				int count = stream.Read(result, done, bytesToRead - done);
				if (count <= 0)
					throw new Exception("Cannot read file header from " + remotePath);
				done += count;
			}
		}
		return result;
	}

	public bool TryCopyFromLinux(string remotePath, string windowsPath, out string error, SimpleProgressHandler progress = null)
	{
		try
		{
			using (var source = Connection.OpenSFTPStream(remotePath))
			using (var destination = File.Create(windowsPath))
				StreamCopier.CopyStream(source, destination, progress == null ? null : new StreamCopier.CopyProgressCallback((done, total) => progress(done, total)), -1);
			error = null;
			return true;
		}
		catch (Exception ex)
		{
			error = ex.Message;
			return false;
		}
	}

	public string TempDirectory => "/tmp";

	public ExpectedEnvironmentStyle ExpectedStyle => ExpectedEnvironmentStyle.USP;

	public override string ToString() => Connection.ToString();

	/// <summary>
	/// The host-wide settings of this host (HostConfiguration).
	/// </summary>
	public HostConfiguration.HostSettings t1 => HostConfiguration.Load(Connection.HostName);

	/// <summary>
	/// The extra configuration data that a synchronization sends over its channel before it starts
	/// the command (SyncSession): an SSH host has none, its sync tool gets all it needs on the
	/// command line.
	/// </summary>
	public IRecordSink z(string command) => null;

	bool _Released;

	public void Dispose()
	{
		if (_OwnsConnection)
			Connection.Dispose();
		else if (!_Released)
		{
			_Released = true;
			Connection.Release();
		}
	}

	/// <summary>
	/// A command running over an exec channel. Its two output streams are read on their own
	/// threads; the end is reported only after both have been read to their end.
	/// </summary>
	class RemoteProcess : CommandChannel, IPipedProcess
	{
		readonly SshCommand _Command;
		readonly ILineListener _Listener;
		readonly DeviceTarget _Target;
		readonly ManualResetEvent _Finished = new ManualResetEvent(false);
		IAsyncResult _Execution;
		Stream _Input;
		int _OpenStreams = 2;
		bool _Disposed;

		public RemoteProcess(SshCommand command, ILineListener listener, DeviceTarget target)
		{
			_Command = command;
			_Listener = listener;
			_Target = target;
		}

		public void Start()
		{
			_Target?.PipeCreated(this);
			_Execution = _Command.BeginExecute();
			_Input = _Command.CreateInputStream();
			StartReader(_Command.OutputStream, SwitchState.On);
			StartReader(_Command.ExtendedOutputStream, SwitchState.Off);
		}

		void StartReader(Stream stream, SwitchState state)
		{
			var thread = new Thread(() => ReadStream(stream, state)) { IsBackground = true, Name = "SSH output reader" };
			thread.Start();
		}

		void ReadStream(Stream stream, SwitchState state)
		{
			try
			{
				if (_Target != null)
				{
					var decoder = Encoding.UTF8.GetDecoder();
					byte[] buffer = new byte[4096];
					char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
					int count;
					while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
					{
						int charCount = decoder.GetChars(buffer, 0, count, chars, 0);
						if (charCount > 0)
							_Target.TextReceived(new string(chars, 0, charCount), state);
					}
				}
				else
				{
					using (var reader = new StreamReader(stream, Encoding.UTF8))
					{
						string line;
						while ((line = reader.ReadLine()) != null)
							_Listener?.LineReceived(this, state, line);
					}
				}
			}
			catch (Exception ex)
			{
				if (!_Disposed)
					Diagnostics2.Log.Error(ex, "error reading the output of " + _Command.CommandText);
			}

			if (Interlocked.Decrement(ref _OpenStreams) == 0)
				OnExited();
		}

		void OnExited()
		{
			int? exitCode = null;
			try
			{
				_Command.EndExecute(_Execution);
				exitCode = _Command.ExitStatus;
			}
			catch (Exception ex)
			{
				if (!_Disposed)
					Diagnostics2.Log.Error(ex, "error waiting for " + _Command.CommandText);
			}

			_Finished.Set();
			if (_Target != null)
				_Target.PipeClosed(exitCode);
			else
				_Listener?.SessionTerminated(this, exitCode);
		}

		public void SendLine(string line) => WriteText(line + "\n");

		public void WriteText(string text)
		{
			byte[] data = Encoding.UTF8.GetBytes(text);
			_Input.Write(data, 0, data.Length);
			_Input.Flush();
		}

		/// <summary>
		/// Signals the remote process to stop (SIGTERM: an exec channel has no terminal that would
		/// turn Ctrl+C into SIGINT).
		/// </summary>
		public bool Interrupt()
		{
			if (!IsAttached)
				return false;
			try
			{
				_Command.CancelAsync(false, 1000);
				return true;
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, "cannot interrupt " + _Command.CommandText);
				return false;
			}
		}

		public bool SendInterrupt() => Interrupt();

		public bool IsAttached => _Execution != null && !_Finished.WaitOne(0);

		public bool IsRunning => IsAttached;

		public void OnCommandFinished()
		{
		}

		public void ReportProgress(string text)
		{
		}

		public void Dispose()
		{
			if (_Disposed)
				return;
			_Disposed = true;
			if (IsAttached)
			{
				try
				{
					_Command.CancelAsync(true, 1000);
				}
				catch
				{
				}
			}
			_Input?.Dispose();
			_Command.Dispose();
		}
	}
}
