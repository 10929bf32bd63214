using System;
using ZalmeZa.Commands;

/// <summary>
/// Starts a program on an SSH host so that it runs on after the command that started it returns
/// (a launch without the debugger).
/// </summary>
internal static class RemoteProcessLauncher
{
	/// <summary>
	/// Runs the command line in the background of a shell of its own (nohup); on a host opened
	/// for a terminal its output goes to the terminal of the connection's session (the user's
	/// login terminal, /dev/tty of the command) instead of being dropped.
	/// </summary>
	public static void LaunchDetached(SshConnectionInfo connection, bool terminal, string commandLine, bool verbose)
	{
		string output = terminal ? "/dev/tty" : "/dev/null";
		string text = "nohup sh -c " + QuoteArgument(commandLine) + " > " + output + " 2>&1 < /dev/null &";
		if (verbose)
			Diagnostics2.Log.Info("Launching on " + connection + ": " + text);
		connection.RunCommand(text, true, null);
	}

	static string QuoteArgument(string text) => "'" + text.Replace("'", "'\\''") + "'";
}
