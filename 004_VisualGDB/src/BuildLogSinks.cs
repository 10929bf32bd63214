/*
 * Five adapters implement the formatted build-log line sink interface, and each sends a build line
 * to its own destination: a text writer or diagnostic log, the console, a line-sink callback, a
 * progress reporter plus the global diagnostic log, or a simplified sink. They share no state.
 * Each call handles one line on its own and picks either the formatted or the plain text.
 */
using System;

public static class BuildLogSinks
{
    public class ForwardingBuildLogSink : VisualGDB.Builder.IFormattedBuildLogLineSink
    {
        /// <summary>
        /// Each constructor sets only one of these two fields, and OutputBuildMessage uses the log
        /// whenever it is set.
        /// </summary>
        private System.IO.TextWriter writer;
        private Diagnostics2.DiagnosticLog log;
        public ForwardingBuildLogSink(System.IO.TextWriter writer) { this.writer = writer; }
        internal ForwardingBuildLogSink(Diagnostics2.DiagnosticLog log) { this.log = log; }
        /// <summary>
        /// A sink made for the diagnostic log writes each line to it; the writer is not null-checked,
        /// so constructing this sink with a null writer makes the first line throw.
        /// </summary>
        public void OutputBuildMessage(string formattedLine, string plainLine, BuildMessage message) { if (this.log != null) this.log.Info(formattedLine); else this.writer.WriteLine(formattedLine); }
    }

    public class ConsoleBuildLogSink : VisualGDB.Builder.IFormattedBuildLogLineSink
    {
        /// <summary>
        /// The console gets the plain line, while the forwarding, callback and progress sinks use
        /// the formatted one.
        /// </summary>
        public void OutputBuildMessage(string formattedLine, string plainLine, BuildMessage message) { Console.WriteLine(plainLine); }
    }

    public class CallbackBuildLogSink : VisualGDB.Builder.IFormattedBuildLogLineSink
    {
        private readonly ILineSink lineSink;
        public CallbackBuildLogSink(ILineSink lineSink) { this.lineSink = lineSink; }
        /// <summary>
        /// A null line sink drops every line without throwing.
        /// </summary>
        public void OutputBuildMessage(string formattedLine, string plainLine, BuildMessage message) { this.lineSink?.WriteMessage(formattedLine); }
    }

    public class ProgressBuildLogSink : VisualGDB.Builder.IFormattedBuildLogLineSink
    {
        private Dravidor.GUI.Portable.Legacy.IItemizedProgressReporter reporter;
        public ProgressBuildLogSink(Dravidor.GUI.Portable.Legacy.IItemizedProgressReporter reporter = null) { this.reporter = reporter; }
        public void OutputBuildMessage(string formattedLine, string plainLine, BuildMessage message)
        {
            // The reporter is optional, but the global log still receives every line.
            if (reporter != null)
                reporter.AppendLogLine(formattedLine);
            Diagnostics2.Log.Info(formattedLine);
        }
    }

    public class SimpleBuildLogSink : VisualGDB.Builder.IFormattedBuildLogLineSink
    {
        private VisualGDB.Builder.ISimpleFormattedBuildLogLineSink sink;
        public SimpleBuildLogSink(VisualGDB.Builder.ISimpleFormattedBuildLogLineSink sink) { this.sink = sink; }
        /// <summary>
        /// The formatted line is discarded. Only the plain line and the original message are
        /// wrapped, and a null sink throws here.
        /// </summary>
        public void OutputBuildMessage(string formattedLine, string plainLine, BuildMessage message) { this.sink.OutputBuildMessage(new VisualGDB.Builder.SimpleBuildMessage(plainLine, message)); }
    }
}
