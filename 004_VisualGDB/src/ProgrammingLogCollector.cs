using System;
using System.Collections.Generic;

/// <summary>
/// The output of a launch without debugging (DebugLaunchContext.ExecuteProgramming): the lines
/// that the session's consoles print while the program is loaded and runs (the program's own
/// output and the tools' log lines), in the order they came.
/// </summary>
public class ProgrammingLogCollector : IConsoleSink
{
	readonly List<string> _Lines = new List<string>();

	public void AddEntry(GdbStreamKind status, GdbEventTarget tag, string gdbCommand, string text, bool isUtility, DateTime timestamp)
	{
		lock (_Lines)
			_Lines.Add(text ?? gdbCommand);
	}

	/// <summary>
	/// The lines taken so far.
	/// </summary>
	public string[] Lines
	{
		get
		{
			lock (_Lines)
				return _Lines.ToArray();
		}
	}

	/// <summary>
	/// A line that one of the commands of the run printed (SessionCommandEvents' log sink).
	/// </summary>
	public void OnLogLine(GdbLogSink.LogSource source, CommandArgs2 console, GdbLogSink.LogLevel level, string line, object tag, DateTime timestamp)
	{
		lock (_Lines)
			_Lines.Add(line);
	}
}
