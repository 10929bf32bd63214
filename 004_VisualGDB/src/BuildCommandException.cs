using System;
using System.Linq;
using System.Text;
using ZalmeZa.Commands;

/// <summary>
/// A tool that a build or a toolchain test ran failed: holds the command, the machine it ran on,
/// its exit code and output, and the texts (response files, patterns) that explain the failure.
/// </summary>
public class BuildCommandException : Exception
{
	public readonly CommandLineAction Command;
	public readonly RemoteHostSettings Host;
	public readonly string[] OutputLines;
	public readonly int ExitCode;
	public readonly BuildErrorEntry[] Entries;

	public BuildCommandException(CommandLineAction command, RemoteHostSettings host, string message, string[] outputLines, int exitCode, params BuildErrorEntry[] entries)
		: base(message)
	{
		Command = command;
		Host = host;
		OutputLines = outputLines;
		ExitCode = exitCode;
		// Entries left at their default (no response file was written) carry nothing to show.
		Entries = entries?.Where(e => e.Title != null).ToArray() ?? new BuildErrorEntry[0];
	}

	/// <summary>
	/// The message with the command line, the machine, the exit code, the output and the entries,
	/// as a user needs them to see why the tool failed.
	/// </summary>
	public string GetDetailedReport()
	{
		var report = new StringBuilder();
		report.AppendLine(Message);
		if (Command != null)
			report.AppendLine(string.Format("Command line: {0} {1}", Command.Command, Command.Arguments));
		if (Command?.WorkingDirectory != null)
			report.AppendLine("Working directory: " + Command.WorkingDirectory);
		report.AppendLine("Machine: " + RemoteHostSettings.GetUserFriendlyComputerName(Host));
		report.AppendLine("Exit code: " + ExitCode);
		if (OutputLines != null && OutputLines.Length > 0)
		{
			report.AppendLine("Output:");
			foreach (var line in OutputLines)
				report.AppendLine(line);
		}
		foreach (var entry in Entries)
		{
			report.AppendLine(entry.IsText ? entry.Title + ":" : "Contents of " + entry.Title + ":");
			report.AppendLine(entry.Contents);
		}
		return report.ToString();
	}
}
