/// <summary>
/// Where a terminal opened on a remote host starts: in a directory (open terminal here, locate in
/// the smart terminal) or with a command run in its working directory. Text is what is typed into
/// a new shell of that host to get there.
/// </summary>
public abstract class RemoteHostSettingsSource
{
	public abstract string Text { get; }

	/// <summary>
	/// The command that the terminal runs; null when it only opens a shell.
	/// </summary>
	public virtual string GetCommandLine() => null;

	/// <summary>
	/// Quotes a path for the remote shell, so that blanks and quotes in it survive.
	/// </summary>
	protected static string QuotePath(string path) => "'" + path.Replace("'", "'\\''") + "'";

	public class WorkingDirectorySource : RemoteHostSettingsSource
	{
		public string Directory { get; }

		public WorkingDirectorySource(string directory)
		{
			Directory = directory;
		}

		public override string Text => "cd " + QuotePath(Directory) + "\n";
	}

	public class CommandSource : RemoteHostSettingsSource
	{
		readonly string _CommandLine;

		public string WorkingDirectory { get; }

		public CommandSource(string commandLine, string workingDirectory)
		{
			_CommandLine = commandLine;
			WorkingDirectory = workingDirectory;
		}

		public override string GetCommandLine() => _CommandLine;

		/// <summary>
		/// Without a working directory the command runs where the shell starts.
		/// </summary>
		public override string Text => (string.IsNullOrEmpty(WorkingDirectory) ? "" : "cd " + QuotePath(WorkingDirectory) + " && ") + _CommandLine + "\n";
	}

	/// <summary>
	/// A shell with the environment of a toolchain (the project's, as it runs on that host): each
	/// variable that the toolchain sets is exported; without a toolchain, a plain shell.
	/// </summary>
	public class ToolchainBased : RemoteHostSettingsSource
	{
		public ToolchainInfo Toolchain { get; }

		public ToolchainBased(ToolchainInfo toolchain)
		{
			Toolchain = toolchain;
		}

		public override string Text
		{
			get
			{
				var result = new System.Text.StringBuilder();
				var records = Toolchain?.GetFullEnvironment()?.Records;
				if (records != null)
					foreach (var record in records)
						result.Append("export " + record.VariableName + "=" + QuotePath(record.Value ?? "") + "\n");
				return result.ToString();
			}
		}
	}
}
