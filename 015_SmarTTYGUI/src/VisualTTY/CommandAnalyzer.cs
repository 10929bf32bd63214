using System;
using System.Collections.Generic;
using System.Linq;
using ManagedLibSSH2;
using static VisualTTY.VirtualTerminalPopupSummary;

namespace VisualTTY
{
	/// <summary>
	/// What the smart terminal's analyzer needs from its session.
	/// </summary>
	public interface ICommandAnalyzerHost
	{
		VirtualTerminalSettings VTSettings { get; }
		bool IsRoot { get; }
	}

	/// <summary>
	/// Gathers the suggestions of the smart terminal from the remote machine: the entries of a
	/// directory and the commands of the shell history. Directory listings are kept until Dispose
	/// or until the same directory is asked for with refresh set.
	/// </summary>
	public class CommandAnalyzer : IDisposable
	{
		readonly ICommandAnalyzerHost _Host;
		readonly SSHSession _Session;
		readonly Dictionary<string, FileOrDirectoryInfo[]> _Directories = new Dictionary<string, FileOrDirectoryInfo[]>();

		public CommandAnalyzer(ICommandAnalyzerHost host, SSHSession session)
		{
			_Host = host;
			_Session = session;
		}

		/// <summary>
		/// The entries of the directory (hidden ones included), directories first; "ls -p" marks
		/// directories with a trailing '/'.
		/// </summary>
		public FileOrDirectoryInfo[] GetDirectoryEntries(string directory, bool refresh = false)
		{
			lock (_Directories)
				if (!refresh && _Directories.TryGetValue(directory, out var cached))
					return cached;
			var lines = _Session.RunCommandAndGetOutput("ls -pA1 " + SSHSession.QuoteArgument(directory), true, null);
			if (lines == null)
				throw new Exception("Cannot list " + directory);
			string prefix = directory.TrimEnd('/') + "/";
			var result = lines.Where(l => l.Length > 0)
				.Select(l => new FileOrDirectoryInfo { FullPath = prefix + l.TrimEnd('/'), IsDirectory = l.EndsWith("/") })
				.OrderBy(e => e.IsDirectory ? 0 : 1).ThenBy(e => e.Name, StringComparer.Ordinal)
				.ToArray();
			lock (_Directories)
				_Directories[directory] = result;
			return result;
		}

		/// <summary>
		/// The suggestions for a directory's entries: directories end with '/'.
		/// </summary>
		public SuggestionPopupEntry[] GetDirectorySuggestions(string directory)
		{
			return GetDirectoryEntries(directory).Select(e => new SuggestionPopupEntry
			{
				FirstLine = e.Name + (e.IsDirectory ? "/" : ""),
				SmallIcon = e.IsDirectory ? VirtualTerminalPopupItemIcon.Directory : VirtualTerminalPopupItemIcon.File,
				ActivationHandler = e,
			}).ToArray();
		}

		/// <summary>
		/// The last distinct commands of the history file named in the settings, newest first.
		/// </summary>
		public SuggestionPopupEntry[] GetHistorySuggestions()
		{
			string file = _Host.VTSettings?.CompletionTriggers?.HistoryFileName ?? "~/.bash_history";
			if (file.StartsWith("~/"))
				file = "\"$HOME\"/" + SSHSession.QuoteArgument(file.Substring(2));
			else
				file = SSHSession.QuoteArgument(file);
			var lines = _Session.RunCommandAndGetOutput("tail -n 500 " + file, false, null) ?? new List<string>();
			return lines.AsEnumerable().Reverse().Where(l => l.Trim().Length > 0).Distinct()
				.Select(l => new SuggestionPopupEntry { FirstLine = l, SmallIcon = VirtualTerminalPopupItemIcon.Command })
				.ToArray();
		}

		public void Dispose()
		{
			lock (_Directories)
				_Directories.Clear();
		}
	}
}
