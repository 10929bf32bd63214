using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDBExpressions;
using VisualGDBExtensibility;
using VisualGDBProjectHelpers;
using Xunit;

/// <summary>
/// The debug engine's session over Debian's gdb: the stops it reports to the engine, its state,
/// and the signal settings of the IDE's exception list.
/// </summary>
public class DebugSessionWrapperTests : IDisposable
{
    const string Program = @"
#include <signal.h>
int counter;
int main(void)
{
    signal(SIGUSR1, SIG_IGN);
    signal(SIGUSR2, SIG_IGN);
    counter = 42;
    raise(SIGUSR1);
    raise(SIGUSR2);
    return counter - 42;
}
";

    readonly string dir = Path.Combine(Path.GetTempPath(), "dswtest-" + Path.GetRandomFileName());

    public DebugSessionWrapperTests()
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "prog.c"), Program);
        var gcc = Process.Start(new ProcessStartInfo("gcc", "-g -O0 -o prog prog.c") { WorkingDirectory = dir, UseShellExecute = false });
        gcc.WaitForExit();
        Assert.Equal(0, gcc.ExitCode);
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// The session starts GDB the way the project's debug settings say (a launch of the engine
    /// with the project's launch options), and the engine reads the stopped program's frame and a
    /// variable through it.
    /// </summary>
    [Fact]
    public void ReportsBreakpointStepSignalAndExitStopsToTheEngine()
    {
        string file = SaveSettings();

        var stops = new BlockingCollection<StopReason>();
        var ended = new BlockingCollection<SessionEndRequestedEventArgs>();
        using (var session = DebugSessionWrapper.Launch(new GDBSessionLaunchOptions(null) { MainSettingsFile = new ProjectSettingsFileInfo(file) }))
        {
            session.Stopped += (s, e) => stops.Add(e.Reason);
            session.EndRequested += (s, e) => ended.Add(e);
            session.PrepareForEngineInitialization();
            Assert.Equal(GDBSessionState.Starting, session.GetSessionState());

            // The engine's own object for a breakpoint comes back with the stop at it.
            var breakpoint = session.CreateBreakpoint(new BindLocation.SourceLineLocation(new RawSourceLocation(session.TranslateLocalPath("prog.c"), 8), "prog.c"));
            Assert.NotNull(breakpoint);
            var pending = new object();
            breakpoint.Tag = pending;

            // SIGUSR1 passes without a stop, SIGUSR2 stops the program.
            session.GetExceptionBreakmode().SetExceptionState("SIGUSR1", false);
            session.GetExceptionBreakmode().SetExceptionState("SIGUSR2", true);
            session.StartSession(false);
            var hit = Assert.IsType<StopReason.BreakpointHit>(Next(stops));
            Assert.Same(pending, hit.Breakpoint);
            Assert.Equal(GDBSessionState.Stopped, session.GetSessionState());
            Assert.Contains(session.GetThreads(default(CommandOptions2)), t => t.ID == hit.ThreadId);

            session.Step(GdbDebugger.StepKind.Next, hit.ThreadId);
            Assert.IsType<StopReason.StepComplete>(Next(stops));
            GdbStackFrame frame = GdbStackFrame.ListFrames(session.Session, hit.ThreadId)[0];
            Assert.Equal("main", frame.FunctionName);
            Assert.Equal(9, frame.FileAndLine.OneBasedLine);
            var counter = Assert.IsType<ExpressionValue.Integral>(session.CreateExpressionContext(frame).CreateExpression("counter").Value);
            Assert.Equal(42UL, counter.Value);

            session.Resume();
            var signal = Assert.IsType<StopReason.Signal>(Next(stops));
            Assert.Contains("SIGUSR2", signal.Message);

            session.Resume();
            Assert.IsType<StopReason.Exited>(Next(stops));
            Assert.Equal(GDBSessionState.TargetExited, session.GetSessionState());

            session.Terminate(false);
            Assert.True(ended.TryTake(out var end, 20000), "no end reported");
            Assert.True(end.Stopping);
            Assert.Equal(GDBSessionState.Ended, session.GetSessionState());
        }
    }

    /// <summary>
    /// The signal handling that the user chose in the GDB session window, kept in the project's
    /// user preferences, is set again when the next session starts: SIGUSR1 no longer stops the
    /// program, SIGUSR2 still does.
    /// </summary>
    [Fact]
    public void SessionStartSetsTheSignalHandlingSavedFromTheGdbSessionWindow()
    {
        string file = SaveSettings();
        var preferences = new VisualGDB.VisualGDBUserPreferences.DebugPreferencesBase
        {
            ChangedSignals = new[] { new GdbSession.SignalInfo { Name = "SIGUSR1", Stop = false, Print = false } },
        };
        using (var stream = File.Create(file + ".user"))
            new System.Xml.Serialization.XmlSerializer(preferences.GetType()).Serialize(stream, preferences);

        var stops = new BlockingCollection<StopReason>();
        using (var session = DebugSessionWrapper.Launch(new GDBSessionLaunchOptions(null) { MainSettingsFile = new ProjectSettingsFileInfo(file) }))
        {
            session.Stopped += (s, e) => stops.Add(e.Reason);
            session.PrepareForEngineInitialization();
            session.StartSession(false);
            var signal = Assert.IsType<StopReason.Signal>(Next(stops));
            Assert.Contains("SIGUSR2", signal.Message);
            session.Terminate(false);
        }
    }

    /// <summary>
    /// The GDB session window's source file list: the files that GDB knows for the loaded
    /// program, each with the full path that GDB resolved it to.
    /// </summary>
    [Fact]
    public void ListsTheSourceFilesThatGdbKnowsWithTheirFullPaths()
    {
        string file = SaveSettings();
        using (var session = DebugSessionWrapper.Launch(new GDBSessionLaunchOptions(null) { MainSettingsFile = new ProjectSettingsFileInfo(file) }))
        {
            var files = session.Session.QuerySourceFiles();
            Assert.Contains(files, f => Path.GetFileName(f.Key) == "prog.c" && f.Value == Path.Combine(dir, "prog.c"));
            session.Terminate(false);
        }
    }

    /// <summary>
    /// A memory window on the session (its accessor) reads the program's variable at the address
    /// its expression gives, names the address by its symbol, and writes a new value that GDB then
    /// reads in the variable.
    /// </summary>
    [Fact]
    public void MemoryWindowAccessorReadsAndWritesTheStoppedProgramsMemory()
    {
        string file = SaveSettings();
        var stops = new BlockingCollection<StopReason>();
        using (var session = (SessionAdapter)DebugSessionWrapper.Launch(new GDBSessionLaunchOptions(null) { MainSettingsFile = new ProjectSettingsFileInfo(file) }))
        {
            session.Stopped += (s, e) => stops.Add(e.Reason);
            session.PrepareForEngineInitialization();
            session.CreateBreakpoint(new BindLocation.SourceLineLocation(new RawSourceLocation(session.TranslateLocalPath("prog.c"), 9), "prog.c"));
            session.StartSession(false);
            Assert.IsType<StopReason.BreakpointHit>(Next(stops));

            var accessor = session.Result.GetMemoryAccessor();
            Assert.True(accessor.IsContentsReadable(false));
            ulong address = accessor.EvaluateAddressExpression("counter", true);
            Assert.Equal("counter", accessor.AnnotateAddress(address));

            var read = accessor.ReadAsync(address, 4, false, false);
            read.RunSynchronously();
            Assert.Equal(42, BitConverter.ToInt32(read.Result, 0));

            accessor.WriteSync(address, BitConverter.GetBytes(45), false);
            Assert.Equal("45", session.Session.EvaluateExpression("counter"));
            session.Terminate(false);
        }
    }

    /// <summary>
    /// A resume asked to stop at a location (the IDE's continue to a line) stops there, at a
    /// breakpoint that GDB then deletes.
    /// </summary>
    [Fact]
    public void ResumeWithTemporaryBreakpointStopsAtItsLocation()
    {
        string file = SaveSettings();
        var stops = new BlockingCollection<StopReason>();
        using (var session = (SessionAdapter)DebugSessionWrapper.Launch(new GDBSessionLaunchOptions(null) { MainSettingsFile = new ProjectSettingsFileInfo(file) }))
        {
            session.Stopped += (s, e) => stops.Add(e.Reason);
            session.PrepareForEngineInitialization();
            session.CreateBreakpoint(new BindLocation.SourceLineLocation(new RawSourceLocation(session.TranslateLocalPath("prog.c"), 6), "prog.c"));
            session.StartSession(false);
            var hit = Assert.IsType<StopReason.BreakpointHit>(Next(stops));

            session.Engine.TemporaryBreakpoint = "prog.c:9";
            session.Resume();
            session.Engine.TemporaryBreakpoint = null;
            Next(stops);
            Assert.Equal(9, GdbStackFrame.ListFrames(session.Session, hit.ThreadId)[0].FileAndLine.OneBasedLine);
            session.Terminate(false);
        }
    }

    /// <summary>
    /// The engine's thread list (016 ThreadTracker) follows the session's thread events: a thread
    /// that GDB reports as exited leaves the list.
    /// </summary>
    [Fact]
    public void AThreadThatGdbReportsExitedLeavesTheEnginesThreadList()
    {
        var engine = (GDBDebugEngine)FormatterServices.GetUninitializedObject(typeof(GDBDebugEngine));
        var dispatcher = typeof(GDBDebugEngine).GetNestedType("EventDispatcher", BindingFlags.NonPublic);
        typeof(GDBDebugEngine).GetField("eventProcessor", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(engine, Activator.CreateInstance(dispatcher, engine));
        var session = (DebugSessionWrapper)FormatterServices.GetUninitializedObject(typeof(DebugSessionWrapper));
        var tracker = new ThreadTracker(engine, session, (DebugHostBase)FormatterServices.GetUninitializedObject(typeof(GDBLaunchedProcess)));
        void Raise(string name) => typeof(DebugSessionWrapper).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(session, new object[] { null, 2, null });

        Raise("OnThreadCreated");
        Assert.NotNull(tracker.GetOrCreateThread(2, false));
        Raise("OnThreadExited");
        Assert.Null(tracker.GetOrCreateThread(2, false));
    }

    string SaveSettings()
    {
        var settings = new VisualGDBProjectSettings2
        {
            Debug = new LocalDebugSubsystemSettings
            {
                LaunchGDBSettings = new GDBLaunchParametersNewInstance { GDBExe = "gdb", DebuggedProgram = "$(ProjectDir)/prog", WorkingDirectory = "$(ProjectDir)" },
            },
        };
        string file = Path.Combine(dir, "prog.vgdbsettings");
        settings.SaveAsOrThrow(file, true);
        return file;
    }

    static StopReason Next(BlockingCollection<StopReason> stops)
    {
        Assert.True(stops.TryTake(out var reason, 20000), "no stop reported");
        return reason;
    }
}
