using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ManagedLibSSH2;
using static VisualTTY.VirtualTerminalPopupSummary;

namespace SmarTTY.GUI.Backend
{
	/// <summary>
	/// A command started on the remote machine whose output is read while it runs.
	/// </summary>
	public abstract class SSHAsyncCommand : IDisposable
	{
		public abstract Stream OutputStream { get; }

		/// <summary>
		/// Waits for the command to end; null when it reported no exit code.
		/// </summary>
		public abstract int? WaitForExit();

		public List<string> ReadAllLines()
		{
			var lines = new List<string>();
			using (var reader = new StreamReader(OutputStream))
			{
				string line;
				while ((line = reader.ReadLine()) != null)
					lines.Add(line);
			}
			return lines;
		}

		public abstract void Dispose();
	}

	/// <summary>
	/// A command running on a channel that is already open.
	/// </summary>
	public class ExistingSSHAsyncCommand : SSHAsyncCommand
	{
		readonly SSHChannel _Channel;

		public ExistingSSHAsyncCommand(SSHChannel channel)
		{
			_Channel = channel;
		}

		public override Stream OutputStream => _Channel.OutputStream;
		public override int? WaitForExit() => _Channel.ExitCode;
		public override void Dispose() => _Channel.Dispose();
	}

	/// <summary>
	/// Starts commands (command and arguments) for the remote file dialogs.
	/// </summary>
	public class AsyncCommandFactory
	{
		readonly Func<string, string, SSHAsyncCommand> _Start;

		public AsyncCommandFactory(Func<string, string, SSHAsyncCommand> start)
		{
			_Start = start;
		}

		public SSHAsyncCommand Start(string command, string args) => _Start(command, args);

		/// <summary>
		/// The entries of a remote directory, directories first; a directory that cannot be listed
		/// throws.
		/// </summary>
		public FileOrDirectoryInfo[] ListDirectory(string directory)
		{
			using (var cmd = Start("ls", "-pA1 " + SSHSession.QuoteArgument(directory)))
			{
				if (cmd == null)
					throw new Exception("Cannot list " + directory);
				var lines = cmd.ReadAllLines();
				if (cmd.WaitForExit() != 0)
					throw new Exception("Cannot list " + directory);
				string prefix = directory.TrimEnd('/') + "/";
				return lines.Where(l => l.Length > 0)
					.Select(l => new FileOrDirectoryInfo { FullPath = prefix + l.TrimEnd('/'), IsDirectory = l.EndsWith("/") })
					.OrderBy(e => e.IsDirectory ? 0 : 1).ThenBy(e => e.Name, StringComparer.Ordinal).ToArray();
			}
		}

		/// <summary>
		/// The home directory of the remote user ("~" as the shell expands it).
		/// </summary>
		public string GetHomeDirectory()
		{
			using (var cmd = Start("pwd", ""))
				return cmd?.ReadAllLines().FirstOrDefault();
		}
	}
}
