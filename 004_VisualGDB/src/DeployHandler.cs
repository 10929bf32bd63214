using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// The listener of an mbed command that a query runs to its end (mbed deploy, the listing of the
/// tests): it passes each output line on (OutputLine), keeps them all (Text) and is set
/// (Finished) when the command ends, with its exit code.
/// </summary>
internal class DeployHandler : ILineListener
{
	readonly List<string> _Lines = new List<string>();

	public readonly ManualResetEvent Finished = new ManualResetEvent(false);

	public event Action<CommandChannel, SwitchState, string> OutputLine;

	public int? ExitCode { get; private set; }

	/// <summary>
	/// The output lines so far (standard output and error), in their order.
	/// </summary>
	public string[] Text
	{
		get
		{
			lock (_Lines)
				return _Lines.ToArray();
		}
	}

	public void LineReceived(CommandChannel channel, SwitchState state, string line)
	{
		lock (_Lines)
			_Lines.Add(line);
		OutputLine?.Invoke(channel, state, line);
	}

	public void SessionTerminated(CommandChannel channel, int? exitCode)
	{
		ExitCode = exitCode;
		Finished.Set();
	}
}
