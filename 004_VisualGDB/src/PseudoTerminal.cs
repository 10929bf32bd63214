using System.Diagnostics;
using System.IO;
using System.Threading;

/// <summary>
/// A program that runs in a pseudo-terminal on an SSH host (FileSystemHost.StartPseudoTerminal):
/// its terminal output (standard output and errors in one stream) and input, the terminal's size
/// and the program's exit code.
/// </summary>
public class PseudoTerminal : IProcessHandle
{
	readonly ShellChannel _Channel;

	public PseudoTerminal(ShellChannel channel)
	{
		_Channel = channel;
	}

	public Stream OutputStream => _Channel.y;

	public Stream InputStream => _Channel.k1;

	public void Resize(int columns, int rows, int pixelWidth, int pixelHeight)
	{
		_Channel.ResizePty(columns, rows, pixelWidth, pixelHeight);
	}

	/// <summary>
	/// The program has ended once the server sent EOF on its channel.
	/// </summary>
	public bool WaitForExit(int timeout)
	{
		var watch = Stopwatch.StartNew();
		while (!_Channel.EOFReached)
		{
			if (timeout >= 0 && watch.ElapsedMilliseconds >= timeout)
				return false;
			Thread.Sleep(10);
		}
		return true;
	}

	/// <summary>
	/// Closes the channel and waits for the server to close it too; the exit status stays readable
	/// until Dispose.
	/// </summary>
	public void FlushOutput()
	{
		_Channel.Close();
	}

	public int GetExitCode() => _Channel.Available;

	/// <summary>
	/// Closing the channel of a running program hangs up its terminal, which ends it.
	/// </summary>
	public void Terminate()
	{
		if (!_Channel.EOFReached)
			_Channel.Close();
	}

	public void Dispose()
	{
		_Channel.Dispose();
	}
}
