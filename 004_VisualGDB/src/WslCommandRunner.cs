using System;
using VisualGDBExtensibility;

/// <summary>
/// Runs a command in a distribution of the Windows Subsystem for Linux and waits for it to end.
/// </summary>
internal static class WslCommandRunner
{
	/// <summary>
	/// Runs the command through the program's WSL session layer; with printOutput its output goes
	/// to the console as it arrives. Returns the exit code (null if it could not be read).
	/// </summary>
	public static int? Run(ExecutionContext distro, string command, string arguments, CommandFlags flags, bool printOutput)
	{
		var output = new OutputPrinter(printOutput);
		using (var session = CommandRunnerBase.CreateProcess(distro, command, arguments, flags, output))
		{
			session.WaitForExit();
			return session.ExitCode ?? output.ExitCode;
		}
	}

	class OutputPrinter : CommandRunnerBase.CommandSessionTarget
	{
		readonly bool _Print;
		public int? ExitCode;

		public OutputPrinter(bool print)
		{
			_Print = print;
		}

		public void OnData(byte[] data)
		{
			if (_Print)
				Console.Write(System.Text.Encoding.UTF8.GetString(data));
		}

		public void OnExit(int? exitCode) => ExitCode = exitCode;
	}
}
