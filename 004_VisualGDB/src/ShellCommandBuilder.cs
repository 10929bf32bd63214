/*
 * Turns a command, arguments, working directory, environment and flags into a CommandPlan:
 * environment assignments are prefixed, sudo wrapping adds a prompt token and merged output, and
 * terminal flags select xterm and may turn echo off.
 */
using System;
using System.Collections.Generic;
using System.Text;

internal class ShellCommandBuilder
{
	/// <summary>
	/// Flag bit 1 requests xterm, bit 2 with it disables echo, bit 4 wraps in sudo unless skipSudo;
	/// the exports end up inside the sudo shell, while stty runs before sudo.
	/// </summary>
	protected static CommandPlan BuildCommand(string command, string arguments, string workingDirectory, ZalmeZa.Commands.ExpandedEnvironment environment, VisualGDBExtensibility.CommandFlags flags, bool skipSudo, EnvironmentVariables variables)
	{
		string terminal = null;
		bool disableEcho = false;
		if (((int)flags & 1) != 0)
		{
			terminal = "xterm";
			if (((int)flags & 2) != 0)
				disableEcho = true;
		}

		string commandLine = ZalmeZa.Commands.CommandLineAction.BuildCommandLine(command, arguments, workingDirectory, environment?.EnvironmentSetupFiles);
		string passwordToken = null;
		StringBuilder exports = new StringBuilder();
		foreach (var record in environment?.Records ?? new List<ZalmeZa.Commands.ModifiedEnvirionment.Record>())
			exports.Append(FileSystemProvider.FormatAssignment(variables, record.VariableName, record.Value));

		ChannelOptions mode = ChannelOptions.Normal;
		if (exports.Length > 0)
			commandLine = exports.ToString() + commandLine;

		if (((int)flags & 4) == 4 && !skipSudo)
		{
			passwordToken = Guid.NewGuid().ToString();
			commandLine = WrapWithSudo(passwordToken, commandLine);
			mode = ChannelOptions.Merge;
		}

		if (disableEcho)
			commandLine = "stty -echo && " + commandLine;

		return new CommandPlan { CommandText = commandLine, Mode = mode, PasswordToken = passwordToken, Terminal = terminal };
	}

	/// <summary>
	/// -S makes sudo read the password from stdin and -p sets the prompt to a token marker; the
	/// done echo runs only after authentication, and each embedded double quote becomes "\"", e.g.
	/// echo "x" turns into echo "\""x"\"".
	/// </summary>
	public static string WrapWithSudo(string token, string command)
	{
		return string.Format("sudo -S -p VisualGDB_SudoPassword_{0} sh -c \"echo VisualGDB_SudoDone_{0} && {1}\"", token, command.Replace("\"", "\"\\\"\""));
	}

	protected struct CommandPlan
	{
		public string CommandText;
		public ChannelOptions Mode;
		public string PasswordToken;
		public string Terminal;
	}
}
