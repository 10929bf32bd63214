using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using VisualGDBExtensibility;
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

    [Fact]
    public void ReportsBreakpointStepSignalAndExitStopsToTheEngine()
    {
        var gdb = new GdbSession2(new GDBController.GDBSettings(), GdbSessionTests.GdbPatterns());
        var session = new DebugSessionWrapper(gdb);
        var stops = new BlockingCollection<StopReason>();
        var ended = new BlockingCollection<SessionEndRequestedEventArgs>();
        session.Stopped += (s, e) => stops.Add(e.Reason);
        session.EndRequested += (s, e) => ended.Add(e);

        using (var channel = new RunOptions("gdb", "-q -nx --interpreter=mi2", dir, null, gdb, null, RunOptions.OutputFraming.Lines, null, null))
        {
            channel.Start();
            Assert.True(gdb.AttachTransport(channel, true));
            Assert.True(gdb.ExecuteMi("-file-exec-and-symbols prog").Succeeded);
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

    static StopReason Next(BlockingCollection<StopReason> stops)
    {
        Assert.True(stops.TryTake(out var reason, 20000), "no stop reported");
        return reason;
    }
}
