using System;
using ZalmeZa.Commands;

/// <summary>
/// A program on a remote host whose output is piped to a console the user can see: the pipe
/// (f) is handed over when it is created, and everything the program prints is kept (AllText).
/// </summary>
public class bh5 : TransportBase, CommandArgs2, DeviceTarget, BSPEngine.IExternalToolInstance, IDisposable
{
	/// <summary>
	/// The title of the console.
	/// </summary>
	public string d_4;
	/// <summary>
	/// The command that runs in it.
	/// </summary>
	public CommandLineAction a_6;
	/// <summary>
	/// The pipe to the program; null until it is created.
	/// </summary>
	public IPipedProcess f;

	/// <summary>
	/// The exit code once the program has ended (null while it runs or when it is not known).
	/// </summary>
	public int? ExitCode { get; private set; }

	public void PipeCreated(IPipedProcess pipe) => f = pipe;

	/// <summary>
	/// Raised with each piece of text that the process writes, as it arrives.
	/// </summary>
	public event Action<string, SwitchState> OutputReceived;

	public void TextReceived(string text, SwitchState stream)
	{
		ReportOutput(text, stream == SwitchState.Off);
		OutputReceived?.Invoke(text, stream);
	}

	public void PipeClosed(int? exitCode)
	{
		ExitCode = exitCode;
		ReportExit(exitCode);
	}

	public void TerminateProgram() => f?.Dispose();

	public bool SendBreak() => f?.SendInterrupt() ?? false;

	public void SendText(string text) => f?.WriteText(text);

	public void Dispose() => f?.Dispose();
}
