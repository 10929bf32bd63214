using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BSPEngine;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;
using VisualGDBProjectHelpers;
using Xunit;
using ZalmeZa.FileFormats.TraceFiles;

/// <summary>
/// The trace that a debug run records (/trace): the tracepoints of an exported set set through
/// GDB, their events counted with the values of their traced items.
/// </summary>
public class TraceSessionTests : IDisposable
{
    const string Program = @"
int counter, *ptr;
void tick(int n)
{
    counter += n;
}
int main()
{
    for (int i = 0; i < 3; i++)
        tick(i);
    return 0;
}
";

    readonly string dir = Path.Combine(Path.GetTempPath(), "trace-" + Path.GetRandomFileName());

    public TraceSessionTests()
    {
        Directory.CreateDirectory(dir);
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    static PersistentTracepointCollection.TracepointRecord Tracepoint(string id, string file, int line, TracepointState state = TracepointState.Enabled, string[] tracedItems = null)
    {
        return new PersistentTracepointCollection.TracepointRecord
        {
            Tracepoint = new PersistentTracepoint(new PersistentTracepointLocation("source", null, id), state,
                tracedItems?.Select(item => new TraceSettings { ID = item, Mode = VariableTraceMode.Shallow }).ToArray()),
            Cache = new CachedTracepointInfo { FileName = file, Line = line },
        };
    }

    /// <summary>
    /// Builds the program with Debian's gcc and writes a project that runs it with GDB on this
    /// machine and a tracepoint set with one tracepoint in tick(), one in a file that does not
    /// exist, one with no source line, one whose traced item does not exist and a disabled one. Returns the settings file and the set.
    /// </summary>
    public static (string SettingsFile, string TracepointSet) CreateTracedProject(string dir)
    {
        File.WriteAllText(Path.Combine(dir, "prog.c"), Program);
        var gcc = Process.Start(new ProcessStartInfo("gcc", "-g -O0 -o prog prog.c") { WorkingDirectory = dir, UseShellExecute = false });
        gcc.WaitForExit();
        Assert.Equal(0, gcc.ExitCode);

        var settings = new VisualGDBProjectSettings2
        {
            Debug = new LocalDebugSubsystemSettings
            {
                LaunchGDBSettings = new GDBLaunchParametersNewInstance { GDBExe = "gdb", DebuggedProgram = "$(ProjectDir)/prog" },
            },
        };
        string settingsFile = Path.Combine(dir, "prog.vgdbsettings");
        settings.SaveAsOrThrow(settingsFile, true);

        string set = Path.Combine(dir, "tracepoints.xml");
        XmlTools.SaveObject(new ExportedTracepointSet
        {
            Name = "ticks",
            Tracepoints = new[] { Tracepoint("tick", Path.Combine(dir, "prog.c"), 5, tracedItems: new[] { "n", "counter", "*ptr" }), Tracepoint("missing", "nosuch.c", 3), Tracepoint("unresolved", null, 0), Tracepoint("unknown item", Path.Combine(dir, "prog.c"), 10, tracedItems: new[] { "nosuch" }), Tracepoint("disabled", Path.Combine(dir, "prog.c"), 10, TracepointState.Disabled) },
        }, set);
        return (settingsFile, set);
    }

    /// <summary>
    /// Runs the traced program to its end as /trace launches it, and hands its trace session to check.
    /// </summary>
    public static void RunTracedProgram(string dir, Action<ITraceViewingSession> check)
    {
        var (settingsFile, set) = CreateTracedProject(dir);
        var settings = VisualGDBProjectSettings2.Load(new ProjectSettingsFileInfo(settingsFile));
        var info = new IDELevelProjectInfoForDebugging { TracingParameters = new TracingParameterSet { FileName = set } };
        using (var context = new DebugLaunchContext(settings, null, new GDBSessionLaunchOptions(info), null, LaunchMode.Default, PathSegments.ContextKind.Default))
        {
            var launch = context.q;
            launch.ApplySettings(null, false);
            var exited = new ManualResetEvent(false);
            launch.Profile.StopReceived += (s, e) => { if (e.Reason == GDBController.KnownStopReason.Exited) exited.Set(); };
            launch.SetLogging(false);
            Assert.True(exited.WaitOne(20000), "the program did not end");

            var trace = (ITraceViewingSession)((ITracingDebugSession)launch).Trace;
            ((ITraceRecording)trace).WaitForPendingData();
            check(trace);
        }
    }

    [Fact]
    public void RecordsEachHitWithItsValues()
    {
        RunTracedProgram(dir, trace =>
        {
            var tracepoints = trace.Tracepoints.AllTracepoints;
            var tick = (TraceViewingSession.LiveTracepoint)tracepoints[0];
            Assert.Null(tick.i_2.Error);
            Assert.Equal(3, tick.i_2.EventCount);
            // A value that cannot be read is recorded as its error; the program goes on.
            Assert.Equal(new[] { "n=0", "counter=0", "*ptr=<Cannot access memory at address 0x0>" }, tick.RecordedEvents[0]);
            Assert.Equal(new[] { "n=2", "counter=1", "*ptr=<Cannot access memory at address 0x0>" }, tick.RecordedEvents[2]);

            Assert.Contains("nosuch.c", tracepoints[1].i_2.Error.Message);
            Assert.Equal(0, tracepoints[1].i_2.EventCount);
            // A tracepoint with no source line is not set; a disabled one is not listed.
            Assert.Contains("could not be resolved", tracepoints[2].i_2.Error.Message);
            // An item that does not exist at the location is refused when the point is set, so it
            // cannot stop the program at a hit.
            Assert.Equal("No symbol \"nosuch\" in current context.", tracepoints[3].i_2.Error?.Message);
            Assert.Equal(4, tracepoints.Length);
        });
    }
}
