/*
 * gcc, linker and CMake output lines are fed through BuildLogParser. The tests check the
 * BuildMessage objects completed into the Events collector, the IDE-form lines sent to a Sink, and
 * the regex timing a RegexProfiler records. The last test drives AdvancedBuildLog directly: a
 * message is attached to its line only once its pending message completes. Parse builds a context
 * whose settings path places the project in /work/prj, so relative file names resolve there. The
 * profiler is attached to a process-wide collection and detached again in finally.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.Builder;
using Xunit;
using ZalmeZa.Building;
using ZalmeZa.Parsing.BuildLog;

public class BuildLogTests
{
    /// <summary>
    /// Gathers completed messages through its Pending objects, plus the stored lines. Cancel adds
    /// nothing, so only completed messages are counted.
    /// </summary>
    internal class Events : IBuildEvents
    {
        public readonly List<BuildMessage> Messages = new List<BuildMessage>();
        public readonly List<LogLine> Lines = new List<LogLine>();

        class Pending : IPendingMessage
        {
            readonly Events _Owner;
            public Pending(Events owner) { _Owner = owner; }
            /// <summary>
            /// The status argument is ignored, and each Complete adds one message.
            /// </summary>
            public void Complete(BuildMessage message, int status) => _Owner.Messages.Add(message);
            public void Cancel() { }
        }

        public IPendingMessage CreatePendingMessage(ILifetimeHandle scope) => new Pending(this);
        public ILifetimeHandle CreateBuildScope(LinkerCommand command) => null;
        public void StoreLogLine(LogLine line) => Lines.Add(line);
        public void Reset() { }
        public void OnBuildCompleted(VirtualProjectBuildType buildType, bool succeeded) { }
    }

    class Sink : IFormattedBuildLogLineSink
    {
        public readonly List<string> Lines = new List<string>();
        public void OutputBuildMessage(string originalLine, string vsFriendlyLine, BuildMessage message) => Lines.Add(vsFriendlyLine);
    }

    /// <summary>
    /// A make run containing an included-from chain, and an error and a warning, each followed by a
    /// source excerpt and a caret line. It ends with a linker undefined reference, the collect2
    /// summary and make's own failure line.
    /// </summary>
    static readonly string[] GccLog =
    {
        "make: Entering directory '/work/prj'",
        "In file included from main.c:3:",
        "inc/util.h:7:12: error: unknown type name 'size_tt'",
        "    7 | extern size_tt count;",
        "      |        ^~~~~~~",
        "main.c: In function 'main':",
        "main.c:10:9: warning: unused variable 'x' [-Wunused-variable]",
        "   10 |     int x;",
        "      |         ^",
        "/usr/bin/ld: /tmp/ccAbc.o: in function `main':",
        "main.c:(.text+0x9): undefined reference to `missing_function'",
        "collect2: error: ld returned 1 exit status",
        "make: *** [Makefile:5: app] Error 1",
    };

    static Events Parse(string[] lines, Sink sink = null)
    {
        var events = new Events();
        var context = new BuildLogContext(VisualGDB.AdvancedBuildLogSinkRequestType.Build, ChannelOptions2.None, null, "/work/prj/prj.vgdbsettings", null, null);
        // Every line is parsed as Raw output. Events is returned only after the using block has
        // disposed the parser.
        using (var parser = new BuildLogParser(sink, context, null, events))
            foreach (var line in lines)
                parser.ParseAndFormatBuildLogLine(line, OutputLineType.Raw, null);
        return events;
    }

    [Fact]
    public void GccAndLinkerMessagesAreRecognizedWithTheirLocations()
    {
        var messages = Parse(GccLog).Messages;

        var error = messages.Single(m => m.Message == "unknown type name 'size_tt'");
        Assert.Equal(ParsedBuildMessageType.Error, error.Type);
        Assert.Equal(Path.GetFullPath("/work/prj/inc/util.h"), error.Location.sFile);
        Assert.Equal(6, error.Location.Line);
        Assert.Equal(11, error.Location.Column);
        // The "In file included from main.c:3" line becomes the error's include chain.
        Assert.Equal("main.c", error.IncludedFrom.Single().file);

        var warning = messages.Single(m => m.Type == ParsedBuildMessageType.Warning);
        Assert.Equal("unused variable 'x'", warning.Message);
        Assert.Equal("-Wunused-variable", warning.SourceSpecificIDCategory);
        // The "In function 'main'" line before the warning is kept as the function the warning was
        // reported in.
        Assert.Equal("main", warning.RequiredFrom.Single().Name);

        var undefined = messages.Single(m => m.Message != null && m.Message.StartsWith("undefined reference"));
        Assert.Equal(ParsedBuildMessageType.Error, undefined.Type);
        Assert.Equal("main.c", undefined.Location.file);

        // The collect2 summary line is kept as an error message of its own.
        Assert.Contains(messages, m => m.Type == ParsedBuildMessageType.Error && m.Message.Contains("ld returned 1 exit status"));
    }

    [Fact]
    public void ABracketInTheMessageStaysInItsTextAndOnlyTheTrailingTagIsTheCategory()
    {
        // Only the bracketed tag at the end is the category. The [4] inside the quoted type stays
        // in the message text.
        var warning = Parse(new[] { "main.c:12:5: warning: array subscript 5 is above array bounds of 'int[4]' [-Warray-bounds]" }).Messages.Single();
        Assert.Equal("array subscript 5 is above array bounds of 'int[4]'", warning.Message);
        Assert.Equal("-Warray-bounds", warning.SourceSpecificIDCategory);
    }

    [Fact]
    public void MessageLinesGoToTheSinkInTheIdeForm()
    {
        var sink = new Sink();
        Parse(GccLog, sink);

        // The sink gets one line per input line, in order.
        Assert.Equal(GccLog.Length, sink.Lines.Count);
        // Index 6 is the warning, rewritten as full path(line,column). gcc's 1-based 10,9 is kept
        // here, unlike the 0-based Location.
        Assert.Equal(Path.GetFullPath("/work/prj/main.c") + "(10,9): warning: unused variable 'x'", sink.Lines[6]);
        // A line that carries no message, such as make's directory line, passes through unchanged.
        Assert.Equal(GccLog[0], sink.Lines[0]);
    }

    [Fact]
    public void CMakeErrorKeepsItsTextAndCallStack()
    {
        var messages = Parse(new[]
        {
            "CMake Error at CMakeLists.txt:12 (add_executable):",
            "  Cannot find source file:",
            "",
            "    missing.c",
            "Call Stack (most recent call first):",
            "  sub/CMakeLists.txt:3 (include)",
            "-- Configuring incomplete, errors occurred!",
        }).Messages;

        // The indented continuation lines, the call stack and the "Configuring incomplete" line
        // all fold into this single message.
        var msg = messages.Single();
        Assert.Equal(ParsedBuildMessageType.Error, msg.Type);
        // CMakeLists.txt:12 is stored 0-based as 11, and the command in parentheses becomes the
        // tool name.
        Assert.Equal(11, msg.Location.Line);
        Assert.Equal("add_executable", msg.CompilerToolName);
        // The indented lines are joined with single spaces, and the blank line is dropped.
        Assert.Equal("Cannot find source file: missing.c", msg.Message);
        Assert.Equal("sub/CMakeLists.txt", msg.CallStack.Single().Location.file);
    }

    [Fact]
    public void AnAttachedProfilerTimesEachExpression()
    {
        var profiler = new RegexProfiler();
        VisualGDB.Backend.RegularExpressionCollection.Instance.AttachProfiler(profiler);
        try
        {
            Parse(GccLog);
        }
        finally
        {
            VisualGDB.Backend.RegularExpressionCollection.Instance.AttachProfiler(null);
        }

        // Records are kept per pattern text, so the GCC DetailedMessage record is found by
        // comparing against its expression.
        var detailed = profiler.AllRecords.Single(r => r.Pattern == VisualGDB.Backend.RegularExpressionCollection.Instance.BuildMessages.GCC.DetailedMessage.Expression);
        Assert.True(detailed.Calls > 0);
        // Fewer matches than calls shows the pattern was also tried on lines it didn't match.
        Assert.True(detailed.Matches > 0 && detailed.Matches < detailed.Calls);
    }

    [Fact]
    public void TheLinesOfAMessageGetItInTheBuildLogOnceItIsCompleteAndItIsCounted()
    {
        var log = new VisualGDB.Backend.AdvancedBuildLogs.AdvancedBuildLog(new SynchronousDispatcher(null), new VisualGDB.Backend.AdvancedBuildLogs.ObservableBuildStatus(SimpleBuildOperationType.Build, false, "test"), BuildLogCategory.Build, null, false);
        int firstLines = 0;
        log.FirstLineAdded += (s, e) => firstLines++;
        var command = new ZalmeZa.Commands.CommandLineAction { Command = "gcc" };
        var pending = log.CreatePendingMessage(null, null);
        log.AppendLine(new LogLineData("gcc -c main.c", BrushKind2.None, default(LogSource)), null, null, null, command);
        log.AppendLine(new LogLineData("main.c:3:1: error: 'x' undeclared", BrushKind2.Error, new LogSource("/p/main.c", "main.c", 2, 0)), null, pending, null, command);
        // FirstLineAdded fires once, although two lines are stored. Until Complete, the error line
        // has no message and the error count is 0.
        Assert.Equal(1, firstLines);
        Assert.Equal(2, log.Lines.Count);
        Assert.Null(log.TryGetLineInfo(1).BuildMessage);
        Assert.Equal(0, log.Summary.Errors);

        // Completing the pending message attaches it to the line it was passed with, and counts
        // the error. The command line stays without a message but keeps its command.
        pending.Complete(new BuildMessage { Type = ParsedBuildMessageType.Error, Message = "'x' undeclared" }, 0);
        Assert.Equal(1, log.Summary.Errors);
        Assert.Equal("'x' undeclared", log.TryGetLineInfo(1).BuildMessage.Message.Message);
        Assert.Equal(2, log.TryGetLineInfo(1).RelatedLocation.Value.Line);
        Assert.Null(log.TryGetLineInfo(0).BuildMessage);
        Assert.Same(command, log.TryGetLineInfo(0).CommandLine);

        // Completing the log with Failed becomes the summary's status.
        log.Complete(VisualGDB.Backend.AdvancedBuildLogs.EffectiveBuildStepStatus.Failed, null);
        Assert.Equal(VisualGDB.Backend.AdvancedBuildLogs.EffectiveBuildStepStatus.Failed, log.Summary.Status);
    }
}
