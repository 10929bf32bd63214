using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// The log of a GDB session (what GDB, the gdbserver and the debugged program print), as the
/// session's consoles feed it: each source of the session registers its console here, and the
/// session's windows and test runners read them back by source.
/// </summary>
public class GdbLogSink
{
    /// <summary>
    /// What a console's lines are in the session log: messages of the tools, or the output of the
    /// debugged program.
    /// </summary>
    public enum LogLevel
    {
        Info,
        Program,
        Verbose,
    }

    /// <summary>
    /// Where a console's lines come from: GDB itself, the gdbserver (or the analyzer acting as
    /// one), and the program's own consoles (Primary first, Secondary where a session has two).
    /// </summary>
    public enum LogSource
    {
        Debugger,
        GdbServer,
        Primary,
        Secondary,
    }

    /// <summary>
    /// A registered console and what its lines are.
    /// </summary>
    public class Source
    {
        public CommandArgs2 Console;
        public LogLevel Level;
        public CancellationToken? Cancellation;
    }

    readonly Dictionary<LogSource, Source> _Sources = new Dictionary<LogSource, Source>();

    /// <summary>
    /// Registers the console of a source; a later console of the same source replaces it.
    /// </summary>
    public void AddSource(LogSource source, LogLevel level, CommandArgs2 console, CancellationToken? cancellation)
    {
        lock (_Sources)
            _Sources[source] = new Source { Console = console, Level = level, Cancellation = cancellation };
        console?.AddListener(new OutputForwarder(this, source, level));
        SourceChanged?.Invoke(source, new SubsystemChangedArgs(console));
    }

    /// <summary>
    /// Where the lines that the consoles print from now on also go (the GDB session window's log);
    /// null for nowhere.
    /// </summary>
    public IConsoleSink OutputStreamListener;

    /// <summary>
    /// Hands the output of one source's console to the OutputStreamListener: the program's output
    /// as target output, the tools' messages as log lines; the console of the debugger comes from
    /// the primary side, the others from the secondary.
    /// </summary>
    class OutputForwarder : ITestSession
    {
        readonly GdbLogSink _Owner;
        readonly LogSource _Source;
        readonly LogLevel _Level;

        public OutputForwarder(GdbLogSink owner, LogSource source, LogLevel level)
        {
            _Owner = owner;
            _Source = source;
            _Level = level;
        }

        public void LogMessage(object sender, string message)
        {
            var listener = _Owner.OutputStreamListener;
            if (listener == null || _Owner.GetSource(_Source)?.Console != sender)
                return;
            var kind = _Level == LogLevel.Program ? GdbStreamKind.TargetOutput : GdbStreamKind.Log;
            var target = _Source == LogSource.Debugger ? GdbEventTarget.Primary : GdbEventTarget.Secondary;
            foreach (var line in message.Replace("\r\n", "\n").TrimEnd('\n').Split('\n'))
                listener.AddEntry(kind, target, line, line, true, DateTime.Now);
        }

        public void OnTimeoutChanged(object sender, int? resultCode)
        {
        }
    }

    /// <summary>
    /// A source got another console (a program restarted under the session, or its console closed).
    /// </summary>
    public event SourceChangedHandler SourceChanged;

    public delegate void SourceChangedHandler(LogSource source, SubsystemChangedArgs args);

    /// <summary>
    /// What the consoles have printed so far, as lines: of one source, or of every source (GDB
    /// first, then the gdbserver and the program) when source is null. A failure report shows them.
    /// </summary>
    public string[] GetLogLines(LogSource? source)
    {
        var lines = new List<string>();
        foreach (LogSource s in Enum.GetValues(typeof(LogSource)))
        {
            if (source.HasValue && source.Value != s)
                continue;
            string text = GetSource(s)?.Console?.AllText;
            if (!string.IsNullOrEmpty(text))
                lines.AddRange(text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n'));
        }
        return lines.ToArray();
    }

    /// <summary>
    /// The console registered for the source; null when none is.
    /// </summary>
    public Source GetSource(LogSource source)
    {
        lock (_Sources)
            return _Sources.TryGetValue(source, out var result) ? result : null;
    }
}
