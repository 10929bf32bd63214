using System;

/// <summary>
/// The commands that a launch context starts (GDB, its stub, the program), as their consoles are
/// registered in the context's GDB log (DebugLaunchContext.CommandEvents): a subscriber is handed
/// each command that starts from then on and can follow its output line by line.
/// </summary>
internal class SessionCommandEvents
{
	readonly GdbLogSink _Log;

	public SessionCommandEvents(GdbLogSink log)
	{
		_Log = log;
	}

	public delegate void LogLineHandler(GdbLogSink.LogSource source, CommandArgs2 console, GdbLogSink.LogLevel level, string line, object tag, DateTime timestamp);

	public void Subscribe(Action<Command> handler)
	{
		_Log.SourceChanged += (source, args) =>
		{
			if (args?.Console != null)
				handler(new Command(source, _Log.GetSource(source)?.Level ?? GdbLogSink.LogLevel.Program, args.Console));
		};
	}

	/// <summary>
	/// One started command and its console.
	/// </summary>
	public class Command
	{
		public readonly GdbLogSink.LogSource Source;
		public readonly GdbLogSink.LogLevel Level;
		public readonly CommandArgs2 Console;

		public Command(GdbLogSink.LogSource source, GdbLogSink.LogLevel level, CommandArgs2 console)
		{
			Source = source;
			Level = level;
			Console = console;
		}

		/// <summary>
		/// The sink gets each line that the command prints from now on.
		/// </summary>
		public void AddLogSink(LogLineHandler sink)
		{
			Console.AddListener(new LineForwarder(this, sink));
		}
	}

	class LineForwarder : ITestSession
	{
		readonly Command _Command;
		readonly LogLineHandler _Sink;

		public LineForwarder(Command command, LogLineHandler sink)
		{
			_Command = command;
			_Sink = sink;
		}

		public void LogMessage(object sender, string message)
		{
			if (message == null)
				return;
			foreach (var line in message.Replace("\r\n", "\n").TrimEnd('\n').Split('\n'))
				_Sink(_Command.Source, _Command.Console, _Command.Level, line, null, DateTime.Now);
		}

		public void OnTimeoutChanged(object sender, int? resultCode)
		{
		}
	}
}
