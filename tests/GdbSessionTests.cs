/*
 * Drives real gdb sessions against a small C program, and checks the MI parser and value
 * conversion without gdb. The constructor compiles prog.c with gcc into a fresh temp folder, and
 * Dispose deletes it. StartGdb launches gdb in MI2 mode in that folder with the session as its
 * line listener. Each live test attaches the session to that process and loads prog with
 * -file-exec-and-symbols before anything else. Stops pass from gdb's reader thread to the test
 * thread through a captured variable and a ManualResetEvent, which is Reset before each resume so
 * an earlier stop is not taken for the next one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using MeldeTia;
using System.Linq;
using VisualGDBExpressions;
using Xunit;

public class GdbSessionTests : IDisposable
{
    const string Program = @"
int counter;
struct point { int x; int y; const char *name; };
struct point origin = { 3, -4, ""origin"" };
int add(int a, int b) { return a + b; }
int main(void)
{
    int sum = add(20, 22);
    counter = sum;
    return counter - 42;
}
";

    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets its own folder and freshly
    /// compiled program.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "gdbtest-" + Path.GetRandomFileName());
    readonly string exe;

    public GdbSessionTests()
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "prog.c"), Program);
        exe = Path.Combine(dir, "prog");
        // -g -O0 keeps debug information and unoptimized locals, so sum, a and b stay readable;
        // setup fails if gcc is missing or the compile fails.
        var gcc = Process.Start(new ProcessStartInfo("gcc", "-g -O0 -o prog prog.c") { WorkingDirectory = dir, UseShellExecute = false });
        gcc.WaitForExit();
        Assert.Equal(0, gcc.ExitCode);
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// GDB runs through the program's own local process launcher, which hands its output lines to
    /// the session.
    /// </summary>
    RunOptions StartGdb(ILineListener session)
    {
        // -q drops gdb's banner, -nx skips its init files, and --interpreter=mi2 selects the
        // machine interface that the session parses. The working directory is dir, so prog
        // resolves by its short name, and output is passed to the listener one line at a time.
        var gdb = new RunOptions("gdb", "-q -nx --interpreter=mi2", dir, null, session, null, RunOptions.OutputFraming.Lines, null, null);
        gdb.Start();
        return gdb;
    }

    /// <summary>
    /// Shared with GDBTimeoutTests. ConsolePrefixRegex matches a whole line ending in (y or n) and
    /// a space, which the timeout test relies on to see a pending question.
    /// </summary>
    internal static RegexPatterns GdbPatterns()
    {
        return new RegexPatterns
        {
            LldbVersionRegex = new SerializableRegex(@"^GNU gdb (\([^)]*\) )?([0-9][0-9.]*)"),
            LldbVersionAltRegex = new SerializableRegex(@"^(lldb-mi|lldb)-([0-9][0-9.]*)"),
            GdbVersionRegex = new SerializableRegex(@"^lldb version ([0-9]+)\.([0-9]+)\.([0-9]+)"),
            ContextCheckRegex = new SerializableRegex(@"^~""(Context check) ([^ ]+)"),
            ConsolePrefixRegex = new SerializableRegex(@"^(.*\(y or n\) )$"),
        };
    }

    [Fact]
    public void RunsToBreakpointAndReadsValues()
    {
        // ResponseSession is used here on its own: commands go through ExecuteMi and
        // ExecuteCommandQuiet, and stops come back through StopReceived.
        var session = new ResponseSession(GdbPatterns(), new GDBController.GDBSettings());
        ItemEventArgs stop = null;
        var stopped = new ManualResetEvent(false);
        session.StopReceived += (s, e) => { stop = e; stopped.Set(); };

        using (var channel = StartGdb(session))
        {
            Assert.True(session.AttachTransport(channel, true));
            // Version and features are checked right after attaching, so AttachTransport has
            // already queried them from gdb.
            Assert.True(session.VersionInfo.IsValid);
            Assert.False(session.VersionInfo.IsLldb);
            Assert.True(session.HasFeature("thread-info"));

            Assert.True(session.ExecuteMi("-file-exec-and-symbols prog").Succeeded);
            Assert.True(session.ExecuteMi("-break-insert add").Succeeded);

            string error;
            // error is passed into the assert, so a refused run shows gdb's reason.
            Assert.True(session.ExecuteCommandQuiet("-exec-run", false, out error), error);
            Assert.True(stopped.WaitOne(20000), "no stop reported");
            Assert.Equal(GDBController.KnownStopReason.Breakpoint, stop.Reason);
            Assert.Equal("add", stop.Function);

            CommandResult value = session.ExecuteMi("-data-evaluate-expression a+b");
            // a+b inside add(20, 22) is 42; the whole MI result line is compared, so its exact
            // format is part of the check.
            Assert.Equal("^done,value=\"42\"", value.ResultLine);

            CommandResult bad = session.ExecuteMi("-data-evaluate-expression no_such_symbol");
            // gdb answers an unknown symbol with an error record: Succeeded is false and the
            // message names the symbol.
            Assert.False(bad.Succeeded);
            Assert.Contains("no_such_symbol", bad.ErrorMessage);

            // Reset before continuing, or WaitOne would return at once for the breakpoint stop
            // already signalled.
            stopped.Reset();
            Assert.True(session.TryContinue(out error), error);
            Assert.True(stopped.WaitOne(20000), "no exit reported");
            // Nothing else stops the program, so it runs to its end and the reason is Exited.
            Assert.Equal(GDBController.KnownStopReason.Exited, stop.Reason);
        }
    }

    [Fact]
    public void StopsAtBreakpointStepsAndReadsLocals()
    {
        // GdbSession2 adds the higher-level calls used below: breakpoints through Options, Run,
        // Step and variable queries.
        var session = new GdbSession2(new GDBController.GDBSettings(), GdbPatterns());
        ItemEventArgs stop = null;
        var stopped = new ManualResetEvent(false);
        session.StopReceived += (s, e) => { stop = e; stopped.Set(); };

        using (var channel = StartGdb(session))
        {
            Assert.True(session.AttachTransport(channel, true));
            Assert.True(session.ExecuteMi("-file-exec-and-symbols prog").Succeeded);

            var breakpoint = session.Options.SetBreakpoint("prog.c", 8, null);
            Assert.NotNull(breakpoint);
            Assert.True(breakpoint.HasLocations);

            string error;
            Assert.True(session.Run(out error), error);
            Assert.True(stopped.WaitOne(20000), "no stop reported");
            Assert.Equal(GDBController.KnownStopReason.Breakpoint, stop.Reason);
            // The stop carries the breakpoint that was hit, as the same object that SetBreakpoint
            // returned.
            Assert.Same(breakpoint, stop.Extra);

            stopped.Reset();
            // Next steps over the call to add, so afterwards sum holds 42.
            Assert.True(session.Step(GdbDebugger.StepKind.Next, stop.ThreadId, false, out error), error);
            Assert.True(stopped.WaitOne(20000), "no stop after the step");
            Assert.Equal(GDBController.KnownStopReason.StepComplete, stop.Reason);

            Assert.Equal("42", session.EvaluateExpression("sum", stop.ThreadId, 0));
            // sum is read twice: once by evaluating an expression, and once through frame 0's
            // variable list, which also gives its C type.
            var locals = session.ListLocals(stop.ThreadId, 0);
            var sum = Assert.Single(locals, v => v.Expression == "sum");
            Assert.Equal("42", session.GetVariableValue(sum));
            Assert.Equal("int", session.GetVariableType(sum));

            // An unknown name gives null, and error carries gdb's variable-object message.
            Assert.Null(session.RunCommandByKind("no_such_symbol", stop.ThreadId, 0, out error));
            Assert.Contains("unable to create variable object", error);

            // Deleting a breakpoint that is still set returns true; the continue then runs the
            // program to its exit.
            Assert.True(session.Options.DeleteBreakpoint(breakpoint));
            stopped.Reset();
            Assert.True(session.TryContinue(out error), error);
            Assert.True(stopped.WaitOne(20000), "no exit reported");
            Assert.Equal(GDBController.KnownStopReason.Exited, stop.Reason);
        }
    }

    /// <summary>
    /// Answers each command at once, as a GDB that puts a numbered command's number before its
    /// console output too.
    /// </summary>
    class NumberingChannel : CommandChannel
    {
        readonly ResponseSession _Session;
        public NumberingChannel(ResponseSession session) { _Session = session; }
        public void SendLine(string line)
        {
            // The token is the run of leading digits on the command line, so an unnumbered line
            // gives an empty token.
            string token = new string(line.TakeWhile(char.IsDigit).ToArray());
            // Both the console record and the done record carry the token and are delivered
            // synchronously inside SendLine, before the call returns.
            _Session.LineReceived(this, SwitchState.On, token + "~\"out\\n\"");
            _Session.LineReceived(this, SwitchState.On, token + "^done");
        }
        public bool Interrupt() => false;
        public bool IsAttached => true;
        public void OnCommandFinished() { }
        public void ReportProgress(string text) { }
        public void Dispose() { }
    }

    [Fact]
    public void ParallelCommandsKeepTheirNumberedConsoleOutput()
    {
        var session = new ResponseSession(GdbPatterns(), new GDBController.GDBSettings());
        // The fake answers every line itself, so no gdb process runs in this test.
        Assert.True(session.AttachTransport(new NumberingChannel(session)));
        CommandResult[] results = session.ExecuteParallel(new[] { "-a", "-b" });
        // results[1], for -b, must hold exactly one out line, its own one matched by token, and
        // not the one printed for -a as well.
        Assert.Equal(new[] { "out\n" }, results[1].ConsoleOutput);
    }

    /// <summary>
    /// The test program exits before it reaches its socket-ready hook: no report comes, and the
    /// stream ends at the exit.
    /// </summary>
    [Fact]
    public void SocketReportEndsWhenTheProgramExitsBeforeItsSocketIsReady()
    {
        // The device serial is only a value here; the target is attached to the local gdb started
        // below.
        var target = new AndroidTarget(new GDBController.GDBSettings(), new AdbClient.Device { Serial = "emulator-5554" });
        using (var channel = StartGdb(target))
        {
            Assert.True(target.AttachTransport(channel, true));
            Assert.True(target.ExecuteMi("-file-exec-and-symbols prog").Succeeded);
            // CompleteReport runs on its own thread, so a stream that waits forever shows up as a
            // Join timeout rather than a hung test.
            var stream = new SocketReportStream(target, "report", null, "add");
            var exit = new Thread(() => stream.CompleteReport(ReportStage.ProgramExited, null));
            exit.Start();
            Assert.True(exit.Join(10000), "the stream waits for a receiver that was never started");
            // After the exit, Read returns 0 bytes, the usual end-of-stream result.
            Assert.Equal(0, stream.Read(new byte[1], 0, 1));
        }
    }

    [Fact]
    public void ParsesNestedRecords()
    {
        // The record has token 12, class done, a stack list of two frame results, and a text
        // string whose MI escapes for a quote and a newline are decoded.
        var response = new MiOutput().Parse("12^done,stack=[frame={level=\"0\",addr=\"0x401136\",func=\"add\",args=[]},frame={level=\"1\",func=\"main\"}],text=\"a\\\"b\\n\"", true, true);
        Assert.Equal(12ul, response.Token);
        Assert.Equal("done", response.RecordClass);
        var frames = response.Results.GetResultList("stack");
        Assert.Equal(2, frames.Count);
        Assert.Equal("frame", frames[0].Name);
        var frame = (MiOutput.MiTuple)frames[0].Value;
        // addr is a hex string in MI; GetULong parses it to 0x401136.
        Assert.Equal(0x401136ul, frame.GetULong("addr"));
        // GetInt falls back to -1 only when the field is missing; level is present here as 1.
        Assert.Equal(1, ((MiOutput.MiTuple)frames[1].Value).GetInt("level", -1));
        Assert.Equal("a\"b\n", response.Results.GetString("text"));

        // A strict parse refuses a record cut short; a lenient one keeps what came before the fault.
        Assert.Null(new MiOutput().Parse("^done,a=\"1\",b={c=\"2\"", true, true));
        var partial = new MiOutput().Parse("^done,a=\"1\",b={c=\"2\"", true, false);
        Assert.Equal("1", partial.Results.GetString("a"));
        // b's tuple is never closed, so the lenient parse drops b and keeps a.
        Assert.Null(partial.Results.GetValue("b"));
    }

    [Fact]
    public void EvaluatesStructIntoExpressionModel()
    {
        var session = new GdbSession2(new GDBController.GDBSettings(), GdbPatterns());
        ItemEventArgs stop = null;
        var stopped = new ManualResetEvent(false);
        session.StopReceived += (s, e) => { stop = e; stopped.Set(); };

        using (var channel = StartGdb(session))
        {
            Assert.True(session.AttachTransport(channel, true));
            Assert.True(session.ExecuteMi("-file-exec-and-symbols prog").Succeeded);
            Assert.NotNull(session.Options.SetBreakpointByLocation("add"));
            string error;
            Assert.True(session.Run(out error), error);
            Assert.True(stopped.WaitOne(20000), "no stop reported");

            // The evaluator works on frame 0 of the stopped thread; an unknown name gives null
            // rather than an exception.
            var evaluator = new ProgramExpressionEvaluator(session, stop.ThreadId, 0);
            Assert.Null(evaluator.CreateExpression("no_such_symbol"));

            IExpression origin = evaluator.CreateExpression("origin");
            Assert.Equal("struct point", origin.Type);
            Assert.IsType<ExpressionValue.Composite>(origin.Value);
            // With 8-byte pointers, 2 * 4 + 8 = 16, and the pointer already falls on an 8-byte
            // boundary, so there is no padding.
            Assert.Equal(2 * 4 + session.PrimitiveTypes.PointerSize, origin.Size);

            ExpressionChildRange range;
            // The range out value is not used; the three members are then fetched as one block
            // starting at 0.
            Assert.Equal(3, origin.Children.QueryChildrenCount(out range));
            var members = origin.Children.QueryChildren(0, 3).Children;
            Assert.Equal(new[] { "x", "y", "name" }, members.Select(m => m.ShortName));

            var x = Assert.IsType<ExpressionValue.Integral>(members[0].Value);
            Assert.Equal(3ul, x.Value);
            // A member's full name wraps the parent in parentheses, giving (origin).x.
            Assert.Equal("(origin).x", members[0].TryGetFullName());
            var y = Assert.IsType<ExpressionValue.Integral>(members[1].Value);
            // y is -4 stored in a 4-byte int: SignedValue gives -4, decimal text is -4, and hex
            // text shows the 32-bit pattern 0xfffffffc.
            Assert.Equal(-4, y.SignedValue);
            Assert.Equal("-4", y.ToString());
            Assert.Equal("0xfffffffc", y.ToString(new ValueFormattingOptions(16, false)));

            var name = members[2];
            Assert.True(name.IsPointer);
            Assert.True(name.HasRawStringValue);
            // The char pointer holds the address as an integral value and also gives its string,
            // read from memory.
            Assert.Equal("origin", name.GetRawStringValue(name.Value));
            ulong address = ((ExpressionValue.Integral)name.Value).Value;
            // Reading that same address as UTF-8 memory gives the same text.
            Assert.Equal("origin", evaluator.ExamineMemoryAsString(address, BasicStringFormat.UTF8));

            // Setting x to 7 updates the member in place and shows up in a fresh evaluation of
            // origin.x.
            Assert.True(members[0].TrySetValue("7", out error), error);
            Assert.Equal(7ul, ((ExpressionValue.Integral)members[0].Value).Value);
            Assert.Equal(7ul, ((ExpressionValue.Integral)evaluator.EvaluateExpression("origin.x", "int")).Value);
            // Assigning an unknown symbol fails, and gdb's message names it.
            Assert.False(members[1].TrySetValue("no_such_symbol", out error));
            Assert.Contains("no_such_symbol", error);
        }
    }

    [Fact]
    public void ReadsGdbValueTextAsTypedValues()
    {
        var int32 = new CTypeParser.TypeDescriptor.IntegerType { IsSigned = true, Size = 4 };
        // For a signed 4-byte int, -1 is kept in Value as its 32-bit pattern 0xFFFFFFFF, and
        // SignedValue sign-extends it back to -1.
        var minusOne = (ExpressionValue.Integral)ExpressionEvaluatorHelper.ChangeType("-1", int32, 8);
        Assert.Equal(0xFFFFFFFFul, minusOne.Value);
        Assert.Equal(-1, minusOne.SignedValue);
        // Text that is not an integer, such as 1.5 or true, gives null for an integer type rather
        // than a truncated value.
        Assert.Null(ExpressionEvaluatorHelper.ChangeType("1.5", int32, 8));
        Assert.Null(ExpressionEvaluatorHelper.ChangeType("true", int32, 8));

        // gdb prints a char as its code followed by the quoted char. The code becomes Value, and
        // the rest, leading space included, is kept as Suffix.
        var character = (ExpressionValue.Integral)ExpressionEvaluatorHelper.ChangeType("65 'A'", new CTypeParser.TypeDescriptor.CharType { Size = 1 }, 8);
        Assert.Equal(65ul, character.Value);
        Assert.Equal(" 'A'", character.Suffix);

        // Without a type the text decides: a function pointer's type comes before its address, a
        // structure is one bracketed summary.
        var function = (ExpressionValue.Integral)ExpressionEvaluatorHelper.ChangeType("{int (int, int)} 0x401136 <add>", null, 8);
        // The braced type is skipped, the hex address becomes Value, and the symbol in angle
        // brackets is kept as Suffix.
        Assert.Equal(0x401136ul, function.Value);
        Assert.Equal(" <add>", function.Suffix);
        Assert.IsType<ExpressionValue.Composite>(ExpressionEvaluatorHelper.ChangeType("{x = 1, y = {a = 2}}", null, 8));
        // Text that is neither a number nor a braced summary, such as <optimized out>, becomes a
        // Custom value.
        Assert.IsType<ExpressionValue.Custom>(ExpressionEvaluatorHelper.ChangeType("<optimized out>", null, 8));

        var utf8 = new ExpressionValue.Custom("\"caf\\303\\251\"");
        // With the flag true, the octal escapes are decoded as UTF-8 bytes into the expected text;
        // with false they stay as gdb printed them.
        Assert.Equal("\"caf\u00e9\"", utf8.ToString(new ValueFormattingOptions(10, true)));
        Assert.Equal("\"caf\\303\\251\"", utf8.ToString(new ValueFormattingOptions(10, false)));
    }

    [Fact]
    public void ListsCallStackWithArgumentsAndLocals()
    {
        var session = new GdbSession2(new GDBController.GDBSettings(), GdbPatterns());
        ItemEventArgs stop = null;
        var stopped = new ManualResetEvent(false);
        session.StopReceived += (s, e) => { stop = e; stopped.Set(); };

        using (var channel = StartGdb(session))
        {
            Assert.True(session.AttachTransport(channel, true));
            Assert.True(session.ExecuteMi("-file-exec-and-symbols prog").Succeeded);
            Assert.NotNull(session.Options.SetBreakpointByLocation("add"));
            string error;
            Assert.True(session.Run(out error), error);
            Assert.True(stopped.WaitOne(20000), "no stop reported");

            // Frames are listed innermost first: add, then main, which called it.
            var frames = GdbStackFrame.ListFrames(session, stop.ThreadId);
            Assert.Equal(new[] { "add", "main" }, frames.Select(f => f.FunctionName));
            VisualGDBExtensibility.IStackFrame top = frames[0];
            Assert.Equal(0, top.Level);
            Assert.False(top.IsPseudoFrame);
            Assert.Equal("prog.c", Path.GetFileName(top.FileAndLine.File.Path));
            Assert.Equal(5, top.FileAndLine.OneBasedLine);
            // The second flag turns values on or off: with it the hint reads a = 20, b = 22, and
            // without it only the names remain.
            Assert.Equal("a = 20, b = 22", top.BuildArgumentsHint(true, true));
            Assert.Equal("a, b", top.BuildArgumentsHint(true, false));
            Assert.Equal("C++", top.GetLanguageNameAndGUID().Name);

            // The argument b is found among frame 0's locals by its short name.
            var locals = top.GetLocals().Cast<IExpression>().ToDictionary(l => l.ShortName);
            Assert.Equal(22ul, ((ExpressionValue.Integral)locals["b"].Value).Value);

            // The caller's locals are read through frames[1] and keep their declared type.
            var callerLocals = frames[1].GetLocals().Cast<IExpression>().ToList();
            var sum = Assert.Single(callerLocals, l => l.ShortName == "sum");
            Assert.Equal("int", sum.Type);
        }
    }

    [Fact]
    public void ChangesSignalHandlingAndKeepsOnlyTheChanges()
    {
        var session = new GdbSession2(new GDBController.GDBSettings(), GdbPatterns());
        using (var channel = StartGdb(session))
        {
            Assert.True(session.AttachTransport(channel, true));
            Assert.True(session.ExecuteMi("-file-exec-and-symbols prog").Succeeded);

            var signals = session.SignalController;
            // The list reflects gdb's own table, in which SIGINT stops, is not passed, and is
            // described as Interrupt.
            var sigint = Assert.Single(signals.GetSignalList(), s => s.Name == "SIGINT");
            Assert.Equal(true, sigint.Stop);
            Assert.Equal(false, sigint.Pass);
            Assert.Equal("Interrupt", sigint.Description);

            // Registering with true applies the change. The applied list keeps only what was
            // changed, so only Stop is recorded and Print comes back null.
            signals.RegisterSignalNames(new[] { new GdbSession.SignalInfo { Name = "SIGUSR1", Stop = false, Print = true } }, true);
            var usr1 = Assert.Single(signals.GetSignalList(), s => s.Name == "SIGUSR1");
            Assert.Equal(false, usr1.Stop);
            var change = Assert.Single(signals.GetAppliedList(true));
            Assert.Equal("SIGUSR1", change.Name);
            Assert.Equal(false, change.Stop);
            Assert.Null(change.Print);

            // A change recorded without applying waits; setting a signal back to GDB's default
            // drops its change.
            signals.RegisterSignalNames(new[] { new GdbSession.SignalInfo { Name = "SIGALRM", Stop = true } }, false);
            // With false, SIGALRM is recorded but not applied: its listed Stop is still false, and
            // the applied list still holds only SIGUSR1.
            Assert.Equal(false, signals.GetSignalList().Single(s => s.Name == "SIGALRM").Stop);
            Assert.Equal(new[] { "SIGUSR1" }, signals.GetAppliedList(false).Select(s => s.Name));
            // Setting SIGUSR1 back to Stop true drops its change. Applying it also applies the
            // waiting SIGALRM change, which now shows Stop true and is the only entry left.
            signals.RegisterSignalNames(new[] { new GdbSession.SignalInfo { Name = "SIGUSR1", Stop = true } }, true);
            Assert.Equal(true, signals.GetSignalList().Single(s => s.Name == "SIGALRM").Stop);
            Assert.Equal(true, signals.GetSignalList().Single(s => s.Name == "SIGUSR1").Stop);
            Assert.Equal(new[] { "SIGALRM" }, signals.GetAppliedList(false).Select(s => s.Name));
        }
    }

    [Fact]
    public void ResolvesSymbolsAndLinesThroughConsoleCommands()
    {
        var session = new GdbSession2(new GDBController.GDBSettings(), GdbPatterns());
        using (var channel = StartGdb(session))
        {
            Assert.True(session.AttachTransport(channel, true));
            Assert.True(session.ExecuteMi("-file-exec-and-symbols prog").Succeeded);

            ulong counter;
            Assert.True(session.TryGetSymbolAddress("counter", out counter));
            ulong expected;
            // Only the text before the first space of gdb's output is parsed as the address to
            // compare.
            Assert.True(KeyValueSplitter.ParseULong(session.EvaluateExpression("&counter").Split(' ')[0], out expected));
            Assert.Equal(expected, counter);
            Assert.False(session.TryGetSymbolAddress("no_such_symbol", out counter));

            ulong start, end;
            Assert.True(session.TryGetLineAddress("prog.c", 5, out start, out end));
            Assert.True(end > start);
            ulong symbolAddress;
            Assert.Equal("add", session.GetSymbolName(start, out symbolAddress));
            Assert.Equal("add", session.GetSymbolName(end - 1, out symbolAddress));
        }
    }

    [Fact]
    public void ReadsFrameModulesAndSectionsThroughConsoleCommands()
    {
        var session = new GdbSession2(new GDBController.GDBSettings(), GdbPatterns());
        ItemEventArgs stop = null;
        var stopped = new ManualResetEvent(false);
        session.StopReceived += (s, e) => { stop = e; stopped.Set(); };

        using (var channel = StartGdb(session))
        {
            Assert.True(session.AttachTransport(channel, true));
            Assert.True(session.ExecuteMi("-file-exec-and-symbols prog").Succeeded);
            Assert.NotNull(session.Options.SetBreakpointByLocation("add"));
            string error;
            Assert.True(session.Run(out error), error);
            Assert.True(stopped.WaitOne(20000), "no stop reported");

            GdbSession.StackFrame2 frame = session.GetFrame(stop.ThreadId, 0);
            Assert.NotNull(frame);
            // In frame 0 the CFA equals the frame address, and the return address into main is
            // nonzero.
            Assert.True(frame.Cfa == frame.FrameAddress && frame.ReturnAddress != 0);
            // Register names depend on the host architecture, so any of the three program-counter
            // names is accepted.
            Assert.Contains(frame.Arguments, r => r.Name2 == "rip" || r.Name2 == "pc" || r.Name2 == "eip");

            // The running program is the only inferior: it is the default one and has a real
            // process ID.
            var inferior = Assert.Single(session.GetThreadIds());
            Assert.True(inferior.IsDefault);
            Assert.True(inferior.Pid > 0);

            // A name that is not a typedef resolves to itself.
            Assert.Equal("struct point", session.ResolveTypedefName("struct point"));

            // The first section list belongs to prog itself and includes .text at a nonzero
            // address.
            var main = session.GetInfoSections().First();
            Assert.EndsWith("prog", main.File);
            Assert.Contains(main.Sections, s => s.Name == ".text" && s.Address != 0);

            var modules = session.ListModules();
            // The dynamically linked program has libc loaded with a nonzero size; the libc.so name
            // check assumes a glibc-style host.
            Assert.Contains(modules, m => m.Name.StartsWith("libc.so") && m.IsLoaded && m.Size > 0);
        }
    }

    [Fact]
    public void FallsBackToTheFramePointerWhenFrameInfoFails()
    {
        // The workaround database matches any gdb version through the regex . and replaces the
        // frame-info command with one gdb rejects, so GetFrame has to fall back.
        File.WriteAllText(Path.Combine(dir, "broken.gdbworkaround"), "<GDBWorkaroundDatabase><VersionRegex><RegexString>.</RegexString></VersionRegex><GetFrameInfo><CommandTemplate>info no_such_frame {0}</CommandTemplate></GetFrameInfo></GDBWorkaroundDatabase>");
        var patterns = GdbPatterns();
        // WorkaroundDirectory makes the session read the file written above.
        patterns.WorkaroundDirectory = dir;
        var session = new GdbSession2(new GDBController.GDBSettings(), patterns);
        ItemEventArgs stop = null;
        var stopped = new ManualResetEvent(false);
        session.StopReceived += (s, e) => { stop = e; stopped.Set(); };

        using (var channel = StartGdb(session))
        {
            Assert.True(session.AttachTransport(channel, true));
            Assert.True(session.ExecuteMi("-file-exec-and-symbols prog").Succeeded);
            Assert.NotNull(session.Options.SetBreakpointByLocation("add"));
            string error;
            Assert.True(session.Run(out error), error);
            Assert.True(stopped.WaitOne(20000), "no stop reported");

            GdbSession.StackFrame2 frame = session.GetFrame(stop.ThreadId, 0);
            Assert.NotNull(frame);
            ulong framePointer;
            // gdb prints $fp with its type first, so the last word is parsed; GetFrame must report
            // that value as the frame address.
            Assert.True(KeyValueSplitter.ParseULong(session.EvaluateExpression("$fp").Split(' ').Last(), out framePointer));
            Assert.Equal(framePointer, frame.FrameAddress);
        }
    }

    /// <summary>
    /// The stop awaited through BeginWaitingForBreak (FlashPatchCommand's step, a debug method's
    /// InterceptFirstStoppedEvent) is consumed, not shown; the next stop is shown again.
    /// </summary>
    [Fact]
    public void StopAwaitedThroughBreakWaiterIsNotShown()
    {
        var session = new GdbSession2(new GDBController.GDBSettings(), GdbPatterns());
        int shown = 0;
        var stopped = new ManualResetEvent(false);
        // shown is incremented from gdb's thread while the test thread reads it, so Interlocked is
        // used.
        session.StopReceived += (s, e) => { Interlocked.Increment(ref shown); stopped.Set(); };

        using (var channel = StartGdb(session))
        {
            Assert.True(session.AttachTransport(channel, true));
            Assert.True(session.ExecuteMi("-file-exec-and-symbols prog").Succeeded);
            Assert.NotNull(session.Options.SetBreakpointByLocation("add"));
            string error;
            Assert.True(session.Run(out error), error);
            Assert.True(stopped.WaitOne(20000), "no stop reported");

            // The count is cleared after the breakpoint stop, so only later stops are counted.
            shown = 0;
            stopped.Reset();
            using (var waiter = session.BeginWaitingForBreak())
            {
                // The single-instruction stop must reach the waiter and not StopReceived.
                Assert.True(session.Step(GdbDebugger.StepKind.StepInstruction, -1, false, out error), error);
                Assert.True(waiter.WaitOne(20000), "the step did not stop");
            }
            // The pause gives any stop passed on to StopReceived time to arrive before shown is
            // checked.
            Thread.Sleep(500);
            Assert.Equal(0, shown);

            Assert.True(session.Step(GdbDebugger.StepKind.StepInstruction, -1, false, out error), error);
            // Once the waiter is disposed, the next step's stop reaches StopReceived again.
            Assert.True(stopped.WaitOne(20000), "the next stop is not shown");
        }
    }
}
