using System;
using ZalmeZa.Commands;

/// <summary>
/// A program on a remote host whose output is piped to a console the user can see: the pipe
/// (Pipe) is handed over when it is created, and everything the program prints is kept (AllText).
/// </summary>
public class RemoteConsoleProgram : TransportBase, CommandArgs2, DeviceTarget, BSPEngine.IExternalToolInstance, IDisposable
{
	/// <summary>
	/// The title of the console.
	/// </summary>
	public string Title;
	/// <summary>
	/// The command that runs in it.
	/// </summary>
	public CommandLineAction Command;
	/// <summary>
	/// The pipe to the program; null until it is created.
	/// </summary>
	public IPipedProcess Pipe;

	/// <summary>
	/// The exit code once the program has ended (null while it runs or when it is not known).
	/// </summary>
	public int? ExitCode { get; private set; }

	public void PipeCreated(IPipedProcess pipe) => Pipe = pipe;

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

	public void TerminateProgram() => Pipe?.Dispose();

	public bool SendBreak() => Pipe?.SendInterrupt() ?? false;

	public void SendText(string text) => Pipe?.WriteText(text);

	public void Dispose() => Pipe?.Dispose();
}
