using System;
using System.Collections.Generic;
using ZalmeZa.Commands;

/// <summary>
/// The result of a command run to its end by <see cref="CommandRunner2.RunCommand"/>: the exit code
/// and the output lines (errors after the standard output). A command that could not start or did
/// not end in time has exit code -1 and no lines.
/// </summary>
public class CommandResult2
{
	public readonly RemoteHostSettings Host;
	public readonly CommandLineAction Action;
	public readonly int ExitCode;
	public readonly List<string> OutputLines;

	public CommandResult2(RemoteHostSettings host, CommandLineAction action, int exitCode, List<string> outputLines)
	{
		Host = host;
		Action = action;
		ExitCode = exitCode;
		OutputLines = outputLines;
	}

	public bool Success => ExitCode == 0 && OutputLines != null;

	/// <summary>
	/// The output lines as one text, one line a line; null when the command gave no output.
	/// </summary>
	public string OutputText => OutputLines == null ? null : string.Join("\n", OutputLines);

	/// <summary>
	/// The one non-empty line that the command printed, trimmed; null when it printed none or
	/// several.
	/// </summary>
	public string OnlyMeaningfullStdOutLine
	{
		get
		{
			if (OutputLines == null)
				return null;
			string found = null;
			foreach (var rawLine in OutputLines)
			{
				var line = rawLine?.Trim();
				if (string.IsNullOrEmpty(line))
					continue;
				if (found != null)
					return null;
				found = line;
			}
			return found;
		}
	}

	/// <summary>
	/// Throws, with the command, the machine, the exit code and the output, unless the command
	/// succeeded.
	/// </summary>
	public void EnsureSuccess()
	{
		if (Success)
			return;
		string text = string.Format("{0} {1} failed on {2} with exit code {3}", Action?.Command, Action?.Arguments, RemoteHostSettings.GetUserFriendlyComputerName(Host), ExitCode);
		if (OutputLines != null && OutputLines.Count > 0)
			text += ":\n" + string.Join("\n", OutputLines.ToArray());
		throw new Exception(text);
	}

	public override string ToString() => string.Format("{0} {1}: exit code {2}", Action?.Command, Action?.Arguments, ExitCode);
}
