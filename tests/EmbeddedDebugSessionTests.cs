/*
 * Runs a real embedded debug session over gdbserver on a program compiled here. The tests break in
 * a function and evaluate an expression, take the async and non-stop mode that a wrapping
 * controller enables, run two integration tests in sequence, and pass target output to a channel
 * receiver until detach. StartSession builds the program and configures a debug method that starts
 * gdbserver on a port and connects GDB with target remote. It also puts the session into the
 * launch context by reflection. Each test deletes its directory in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BSPEngine;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Embedded.IntegrationTests;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.TestEngine;
using Xunit;

/// <summary>
/// The embedded debug session over a debug method whose GDB stub is Debian's gdbserver running a
/// program built here.
/// </summary>
public class EmbeddedDebugSessionTests
{
    /// <summary>
    /// The session with the debug method that the device's debug package would give it.
    /// </summary>
    class GdbServerSession : MbedSettingsBase
    {
        /// <summary>
        /// The method the session uses, fixed at construction instead of being looked up for a
        /// device.
        /// </summary>
        readonly ConfiguredDebugMethod _Method;

        public GdbServerSession(DebugLaunchContext context, EmbeddedDebugSubsystemSettings settings, ConfiguredDebugMethod method)
            : base(context, settings, null, null, context.LaunchOptions, null)
        {
            _Method = method;
        }

        /// <summary>
        /// Returns the fixed method for any device, so no device package has to be loaded.
        /// </summary>
        protected override ConfiguredDebugMethod FindDebugMethod(LoadedBSP.ConfiguredMCU mcu) => _Method;
    }

    [Fact]
    public void StubStartedAndGdbConnectedToIt()
    {
        string dir = Path.Combine(Path.GetTempPath(), "embsession-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        try
        {
            GdbServerSession session;
            using (StartSession(dir, out session))
            using (session)
            {
                var gdb = session.Profile;
                ItemEventArgs stop = null;
                var stopped = new ManualResetEvent(false);
                // Only breakpoint stops are recorded; a stop for any other reason leaves the event
                // unset.
                gdb.StopReceived += (s, e) => { if (e.Reason == GDBController.KnownStopReason.Breakpoint) { stop = e; stopped.Set(); } };
                Assert.NotNull(gdb.Options.SetBreakpointByLocation("add"));

                session.SetLogging(false);
                Assert.True(stopped.WaitOne(20000), "no stop at the breakpoint");
                // main calls add with 20 and 22, so a+b evaluates to "42" in the stopped frame.
                Assert.Equal("42", gdb.EvaluateExpression("a+b", stop.ThreadId, 0));
            }
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// A debug method plug-in whose stub asks for GDB's asynchronous non-stop mode before its
    /// startup commands connect GDB (ISimpleGDBSession.EnableAsyncMode).
    /// </summary>
    class NonStopController : IDebugMethodController
    {
        readonly IDebugMethodController _Inner;
        public NonStopController(IDebugMethodController inner) { _Inner = inner; }
        public bool SupportsConnectionTesting => _Inner.SupportsConnectionTesting;
        /// <summary>
        /// Wraps the inner stub, so that of all its members only ConnectGDBToStub behaves
        /// differently.
        /// </summary>
        public IGDBStubInstance StartGDBStub(IDebugStartService host, DebugStartContext context) => new Stub(_Inner.StartGDBStub(host, context));

        class Stub : IGDBStubInstance
        {
            readonly IGDBStubInstance _Inner;
            public Stub(IGDBStubInstance inner) { _Inner = inner; }
            public IExternalToolInstance Tool => _Inner.Tool;
            public object LocalGDBEndpoint => _Inner.LocalGDBEndpoint;
            public bool WaitForToolToStart(ManualResetEvent abortFlag) => _Inner.WaitForToolToStart(abortFlag);
            public ILiveMemoryEvaluator CreateLiveMemoryEvaluator(IDebugStartService host) => _Inner.CreateLiveMemoryEvaluator(host);
            public string TryGetMeaningfulErrorMessageFromStubOutput() => _Inner.TryGetMeaningfulErrorMessageFromStubOutput();
            public IConsoleOutputClassifier OutputClassifier => _Inner.OutputClassifier;
            public void Dispose() => _Inner.Dispose();

            public void ConnectGDBToStub(IDebugStartService host, ISimpleGDBSession session)
            {
                // Async mode is requested before the inner stub runs its connection commands, and
                // the test then expects both async execution and non-stop to be on.
                session.EnableAsyncMode(GDBAsyncMode.Enabled, true, false);
                _Inner.ConnectGDBToStub(host, session);
            }
        }
    }

    /// <summary>
    /// The mode that the debug method chose is the session's own (TryAcquireSession and
    /// TryContinue go by it).
    /// </summary>
    [Fact]
    public void AsyncModeThatTheDebugMethodEnablesIsTheSessions()
    {
        string dir = Path.Combine(Path.GetTempPath(), "embsession-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        try
        {
            GdbServerSession session;
            using (StartSession(dir, out session, inner => new NonStopController(inner)))
            using (session)
            {
                Assert.True(session.Profile.AsyncExecutionEnabled);
                Assert.True(session.Profile.NonStopEnabled);
            }
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// Builds the program in dir and starts the embedded session of the context on it, with
    /// gdbserver as the stub (wrapped by wrap, if given), as EmbeddedDebugSubsystem.StartDebugSession
    /// gives it to the context.
    /// </summary>
    static DebugLaunchContext StartSession(string dir, out GdbServerSession session, Func<IDebugMethodController, IDebugMethodController> wrap = null)
    {
        // The "// @sum_computed" tag marks the line that an integration test can place a
        // breakpoint on by name; main returns 0 only if add gives 42.
        File.WriteAllText(Path.Combine(dir, "prog.c"), "int add(int a, int b)\n{\n    int sum = a + b; // @sum_computed\n    return sum;\n}\nint main(void) { return add(20, 22) == 42 ? 0 : 1; }\n");
        // -g with -O0 gives GDB line information for the breakpoints and for evaluating a and b.
        var gcc = Process.Start(new ProcessStartInfo("gcc", "-g -O0 -o prog prog.c") { WorkingDirectory = dir, UseShellExecute = false });
        gcc.WaitForExit();
        Assert.Equal(0, gcc.ExitCode);
        string program = Path.Combine(dir, "prog");

        var reference = new DebugMethodReference { ID = "gdbserver" };
        var settings = new EmbeddedDebugSubsystemSettings { DebugMethod = reference };
        var method = new DebugMethod
        {
            ID = "gdbserver",
            GDBStubCommand = new CommandLineToolLaunchInfo { Command = "gdbserver", Arguments = "127.0.0.1:$$SYS:GDB_PORT$$ " + program, WorkingDirectory = dir },
            GDBStartupCommands = new[] { "target remote :$$SYS:GDB_PORT$$" },
        };
        // The factory builds a plain gdbserver controller, wrapped by wrap when one is given.
        var configured = new ConfiguredDebugMethod(new LoadedBSP.LoadedDebugMethod(method, null, dir), reference, cd => wrap == null ? new GdbStubDebugMethodController(cd) : wrap(new GdbStubDebugMethodController(cd)));
        string file = Path.Combine(dir, "prog.vgdbsettings");
        // The settings are saved and loaded back, so the launch context reads them from a real
        // file.
        new VisualGDBProjectSettings2 { Debug = settings }.SaveAsOrThrow(file, true);

        var context = new DebugLaunchContext(VisualGDBProjectSettings2.Load(new ProjectSettingsFileInfo(file)), null, new GDBSessionLaunchOptions(new IDELevelProjectInfoForDebugging { TargetPath = program }), null, LaunchMode.Default, PathSegments.ContextKind.Default);
        session = new GdbServerSession(context, settings, configured);
        // The private session field is set by reflection so the context refers to this session.
        typeof(DebugLaunchContext).GetField("_Session", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(context, session);
        session.ApplySettings(null, false);
        return context;
    }

    /// <summary>
    /// An integration test set of two tests on the embedded session: the runner resets the device
    /// through the session (IDebugController.Enable) before the second test and runs it. The
    /// gdbserver stub knows no reset, so the program stays where the first test left it.
    /// </summary>
    [Fact]
    public void SecondIntegrationTestRunsAfterTheReset()
    {
        string dir = Path.Combine(Path.GetTempPath(), "embsession-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        try
        {
            string testFile = Path.Combine(dir, "tests.vgdbtests");
            // The first test sets breakpoint 1 at the sum_computed tag and continues, expecting to
            // stop there.
            var first = new CallFrame { TestID = "First", Name = "First", FilePath = testFile, NumericID = 1, Test = new EmbeddedIntegrationTest { Name = "First", Steps = new EmbeddedIntegrationTest.TestStep[]
            {
                new EmbeddedIntegrationTest.TestStep.CreateBreakpoint { BreakpointNumber = 1, BreakpointRequest = new EmbeddedIntegrationTest.BreakpointRequest.CodeTag { RelativeFilePath = "prog.c", Name = "sum_computed" } },
                new EmbeddedIntegrationTest.TestStep.ResumeExecution { Type = ResumeExecutionType.Continue, ExpectedBreakpoint = 1 },
            } } };
            var second = new CallFrame { TestID = "Second", Name = "Second", FilePath = testFile, NumericID = 2, Test = new EmbeddedIntegrationTest { Name = "Second", Steps = new EmbeddedIntegrationTest.TestStep[]
            {
                new EmbeddedIntegrationTest.TestStep.CheckCondition { Condition = "a + b == 42" },
            } } };

            var packets = new List<TestReportingProtocolReader.TestPacket>();
            var stubOutput = new List<string>();
            GdbServerSession session;
            using (var context = StartSession(dir, out session))
            {
                // Locked because the log handler and the final assertion may run on different
                // threads.
                session.Profile.LogWritten += (s, target, kind, text, sender, time) => { if (kind == GdbStreamKind.TargetOutput) lock (stubOutput) stubOutput.Add(text); };
                using (var runner = new EmbeddedTestRunner(context, new[] { first, second }, false))
                {
                    runner.Execute();
                    var stream = runner.OpenStream();
                    Assert.NotNull(session.Profile.Options.SetBreakpointByLocation("main"));
                    session.SetLogging(false);
                    var reader = new TestReportingProtocolReader();
                    // Reads report packets until ReadPacket returns null.
                    for (var packet = reader.ReadPacket(stream); packet != null; packet = reader.ReadPacket(stream))
                        packets.Add(packet);
                }
            }

            Assert.Equal(new[] { "First", "Second" }, packets.OfType<TestReportingProtocolReader.TestStartingPacket>().Select(p => p.TestName));
            Assert.Equal(2, packets.OfType<TestReportingProtocolReader.TestEndedPacket>().Count());
            Assert.DoesNotContain(packets, p => p is TestReportingProtocolReader.TestFailedPacket);
            // The reset command went to the stub.
            lock (stubOutput)
                Assert.Contains(stubOutput, line => line.Contains("Unknown monitor command"));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// Keeps what the session passes to a channel.
    /// </summary>
    class ChannelRecorder : DebugOption
    {
        public readonly List<byte> Data = new List<byte>();
        /// <summary>
        /// Channel stays -1 until a write arrives; Flushes counts the calls to Flush.
        /// </summary>
        public int Channel = -1, Flushes;
        public void WriteChannelData(int channel, byte[] data, int ofs, int length)
        {
            Channel = channel;
            // Copies only the length bytes that start at ofs in the given buffer.
            Data.AddRange(data.Skip(ofs).Take(length));
        }
        public void Flush() => Flushes++;
    }

    /// <summary>
    /// What the stub sends GDB as the target's output (here the text gdbserver answers a monitor
    /// command with) reaches the receiver of the channel; once detached, the receiver is flushed
    /// and gets nothing more.
    /// </summary>
    [Fact]
    public void StubOutputReachesTheChannelReceiverUntilDetached()
    {
        string dir = Path.Combine(Path.GetTempPath(), "embsession-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        try
        {
            GdbServerSession session;
            using (var context = StartSession(dir, out session))
            {
                var receiver = new ChannelRecorder();
                // Binds channel 0x43 to the receiver; the output of the next GDB command is
                // expected to arrive on it.
                session.ApplyOptions(0x43, receiver);
                session.RunGDBCommand("monitor help");
                Assert.Equal(0x43, receiver.Channel);
                Assert.StartsWith("The following monitor commands are supported:\n", System.Text.Encoding.ASCII.GetString(receiver.Data.ToArray()));

                session.Detach();
                // Byte count at detach time, compared again after the second command.
                int received = receiver.Data.Count;
                session.RunGDBCommand("monitor help");
                Assert.Equal(1, receiver.Flushes);
                Assert.Equal(received, receiver.Data.Count);
            }
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
