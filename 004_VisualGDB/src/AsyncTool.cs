using System;
using ZalmeZa.Commands;

/// <summary>
/// A program started on this computer whose output the user can see in a console: everything it
/// prints is kept (AllText) and also handed to the listener, if one is given.
/// </summary>
public class AsyncTool : TransportBase, CommandArgs2, BSPEngine.IExternalToolInstance, ILineListener, IDisposable
{
	readonly RunOptions _Process;
	readonly ILineListener _Listener;

	public readonly string Title;
	public readonly CommandLineAction Action;

	/// <summary>
	/// The exit code once the program has ended (null while it runs or when it is not known).
	/// </summary>
	public int? ExitCode { get; private set; }

	/// <summary>
	/// Starts the program. A program that cannot start sets startupError; its console then holds
	/// the reason and shows it as ended. With useJobObject the program ends with this one;
	/// noWindow hides the program's own console window; elevate runs it as administrator (its
	/// output cannot then be read). The output is also written to the log file, if one is given.
	/// </summary>
	public AsyncTool(CommandLineAction action, string title, ILineListener listener, bool elevate, out bool startupError, bool useJobObject, bool noWindow, string logFile)
	{
		Action = action;
		Title = title;
		_Listener = listener;
		var flags = (useJobObject ? RunOptions.Flags.UseJobObject : RunOptions.Flags.None) | (noWindow ? RunOptions.Flags.NoWindow : RunOptions.Flags.None);
		_Process = new RunOptions(action, this, logFile, flags, null);
		if (elevate)
			_Process.ElevateIfNeeded();
		try
		{
			_Process.Start();
			startupError = false;
		}
		catch (Exception ex)
		{
			startupError = true;
			ReportOutput(string.Format("Cannot start {0}: {1}\n", action.Command, ex.Message), true);
			ReportExit(null);
		}
	}

	void ILineListener.LineReceived(CommandChannel channel, SwitchState state, string line)
	{
		ReportOutput(line + "\n", state == SwitchState.Off);
		_Listener?.LineReceived(channel, state, line);
	}

	void ILineListener.SessionTerminated(CommandChannel channel, int? exitCode)
	{
		ExitCode = exitCode;
		ReportExit(exitCode);
		_Listener?.SessionTerminated(channel, exitCode);
	}

	public void TerminateProgram()
	{
		if (IsRunning)
			_Process.KillAndWait();
	}

	public bool SendBreak() => _Process.Interrupt();

	public void SendText(string text) => _Process.WriteText(text);

	public void Dispose() => _Process.Dispose();
}
