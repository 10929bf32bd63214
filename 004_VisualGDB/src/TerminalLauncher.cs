using System;
using System.Text;
using System.Threading;
using VisualGDBExtensibility;
using ZalmeZa.Commands;

/// <summary>
/// Terminals for a debugged program on the machine that runs it: a pseudo-terminal whose output
/// comes back to the program's console, or a terminal program (such as xterm) on its X display.
/// Both report the terminal's tty, which GDB then gives the program (-inferior-tty-set).
/// </summary>
public static class TerminalLauncher
{
	const int TimeoutSeconds = 10;

	/// <summary>
	/// Starts the terminal program with a shell that writes its tty to a file and then waits, and
	/// reads the tty from that file. Throws when the terminal does not start or reports no tty in
	/// time.
	/// </summary>
	public static string Launch(CommandRunner2 runner, ConsoleTerminal terminal, string terminalProgram, ModifiedEnvirionment env)
	{
		string ttyFile = runner.WorkingDirectory + "/VisualGDBTerminal-" + Guid.NewGuid().ToString("N") + ".tty";
		IPipedProcess process = runner.StartPipedProcess(terminal, terminalProgram, "-e sh -c \"tty > '" + ttyFile + "' && exec sleep 1024d\"", null, env, CommandFlags.None);
		if (process == null)
			throw new Exception("Cannot start " + terminalProgram);

		DateTime start = DateTime.Now;
		while ((DateTime.Now - start).TotalSeconds < TimeoutSeconds)
		{
			if (!terminal.IsRunning)
				throw new Exception(terminalProgram + " exited before reporting its tty");
			CommandResult2 result = runner.RunCommand("cat", "'" + ttyFile + "'");
			if (result.Success && result.OutputLines.Count == 1)
			{
				runner.TryRemoveFile(ttyFile);
				terminal.ProgramOutputForwarder = process;
				return result.OutputLines[0];
			}
			Thread.Sleep(100);
		}

		process.Dispose();
		throw new TimeoutException(terminalProgram + " did not report its tty within " + TimeoutSeconds + " seconds");
	}

	/// <summary>
	/// Opens a pseudo-terminal on the machine of the target (through script(1), which runs a shell
	/// in a new pty and copies what is written to it to its output): the text written to the tty
	/// arrives at the console, the text sent to the returned process goes to the tty. Null, with no
	/// tty, where no pseudo-terminal can be opened (no script command, or Windows).
	/// </summary>
	public static IPipedProcess OpenPseudoTerminal(this ConnectionTarget target, ConsoleTerminal terminal, out string tty)
	{
		tty = null;
		var reader = new TtyReader(terminal);
		IPipedProcess process;
		try
		{
			process = target.StartPipeProcess(reader, "script", "-qfc \"tty; exec sleep 1024d\" /dev/null", null, null, CommandFlags.None);
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "cannot open a pseudo-terminal");
			return null;
		}
		if (process == null)
			return null;

		if (!reader.Received.WaitOne(TimeoutSeconds * 1000) || reader.Tty == null)
		{
			process.Dispose();
			return null;
		}
		tty = reader.Tty;
		return process;
	}

	/// <summary>
	/// Takes the first line that the pseudo-terminal prints (its tty) and hands everything after
	/// it to the console.
	/// </summary>
	class TtyReader : DeviceTarget
	{
		readonly ConsoleTerminal _Terminal;
		readonly StringBuilder _FirstLine = new StringBuilder();
		public readonly ManualResetEvent Received = new ManualResetEvent(false);
		public string Tty;

		public TtyReader(ConsoleTerminal terminal)
		{
			_Terminal = terminal;
		}

		public void PipeCreated(IPipedProcess pipe)
		{
		}

		public void TextReceived(string text, SwitchState stream)
		{
			if (!Received.WaitOne(0) && stream == SwitchState.On)
			{
				_FirstLine.Append(text);
				string received = _FirstLine.ToString();
				int end = received.IndexOf('\n');
				if (end == -1)
					return;
				Tty = received.Substring(0, end).Trim();
				Received.Set();
				text = received.Substring(end + 1);
				if (text == "")
					return;
			}
			_Terminal.TextReceived(text, stream);
		}

		public void PipeClosed(int? exitCode)
		{
			Received.Set();
			_Terminal.PipeClosed(exitCode);
		}
	}
}
