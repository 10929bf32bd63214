using System;
using System.Collections.Concurrent;

/// <summary>
/// A command line started by ExtractorDirectory.Start: its output lines (stdout as On, stderr as
/// Off) in the order they came, its end and its exit code.
/// </summary>
public class RunningProcess
{
	readonly RunOptions _Process;
	readonly BlockingCollection<Tuple<SwitchState, string>> _Lines;

	internal RunningProcess(RunOptions process, ProcessOptions options)
	{
		_Process = process;
		if ((options & ProcessOptions.CaptureOutput) != 0)
		{
			_Lines = new BlockingCollection<Tuple<SwitchState, string>>();
			_Process.LineReceived += (state, line) => _Lines.Add(Tuple.Create(state, line));
			_Process.Exited += code => _Lines.CompleteAdding();
		}
	}

	public int? ExitCode => _Process.ExitCode;

	/// <summary>
	/// Blocks until the process has ended.
	/// </summary>
	public void WaitForFinish()
	{
		_Process.WaitForExit();
	}

	/// <summary>
	/// Blocks until the process has ended and its output has been read; false when the timeout
	/// (-1 for none) passes first. Captured lines stay for the observer.
	/// </summary>
	public bool Join(int timeout)
	{
		if (timeout < 0)
		{
			_Process.WaitForExit();
			return true;
		}
		return _Process.WaitForExit(timeout);
	}

	/// <summary>
	/// Hands each captured line to the handler on the calling thread until the process has ended
	/// and all its lines are out.
	/// </summary>
	internal void DeliverLines(Action<SwitchState, string> handler)
	{
		if (_Lines == null)
			throw new InvalidOperationException("The output of this process is not captured");
		foreach (var line in _Lines.GetConsumingEnumerable())
			handler(line.Item1, line.Item2);
	}
}
