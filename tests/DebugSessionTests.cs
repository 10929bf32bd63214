/*
 * Compiles a C program that adds 20 and 22 and writes the sum and an environment variable to the
 * file named by its first argument. With a second argument of spin, it loops before writing. Each
 * test saves project settings into a temporary folder, loads them into a DebugLaunchContext,
 * drives gdb through the resulting session and checks stops, frames, expressions, library symbols,
 * scheduler locking and refusal. Stop events arrive on other threads and are awaited through
 * ManualResetEvent with 20-second limits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDBProjectHelpers;
using Xunit;

public class DebugSessionTests : IDisposable
{
    const string Program = @"
#include <stdio.h>
#include <string.h>
#include <stdlib.h>
int add(int a, int b) { return a + b; }
volatile int spin;
int main(int argc, char **argv)
{
    int sum = add(20, 22);
    if (argc > 2 && !strcmp(argv[2], ""spin""))
        while (!spin) ;
    FILE *f = fopen(argv[1], ""w"");
    fprintf(f, ""%d %s"", sum, getenv(""VGDB_GREETING""));
    fclose(f);
    return 0;
}
";

    readonly string dir = Path.Combine(Path.GetTempPath(), "dbgsession-" + Path.GetRandomFileName());

    public DebugSessionTests()
    {
        // The run subfolder must exist before launch, since the settings run the program there and
        // result.txt is written into it.
        Directory.CreateDirectory(Path.Combine(dir, "run"));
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
    /// The project as /launch loads it: a settings file whose debug settings start the program
    /// with GDB on this machine.
    /// </summary>
    string SaveProject(string program, string arguments = "result.txt")
    {
        // $(ProjectDir) names the folder of the settings file, as the run folder checked after
        // launch shows. The environment entry gives the program its greeting.
        var settings = new VisualGDBProjectSettings2
        {
            Debug = new LocalDebugSubsystemSettings
            {
                LaunchGDBSettings = new GDBLaunchParametersNewInstance
                {
                    GDBExe = "gdb",
                    DebuggedProgram = program,
                    WorkingDirectory = "$(ProjectDir)/run",
                    ProgramArguments = arguments,
                    ProgramEnvironment = "VGDB_GREETING=hello",
                },
            },
        };
        string file = Path.Combine(dir, "prog.vgdbsettings");
        settings.SaveAsOrThrow(file, true);
        return file;
    }

    DebugLaunchContext LoadProject(string program, string arguments = "result.txt")
    {
        var loaded = VisualGDBProjectSettings2.Load(new ProjectSettingsFileInfo(SaveProject(program, arguments)));
        // The context gets no connection pool and no build log, unlike the one in the full launch
        // test.
        return new DebugLaunchContext(loaded, null, new GDBSessionLaunchOptions(null), null, LaunchMode.Default, PathSegments.ContextKind.Default);
    }

    /// <summary>
    /// /launch: the same objects as the command-line runner's DebugRun.
    /// </summary>
    [Fact]
    public void LaunchRunsProgramToItsEnd()
    {
        var settings = VisualGDBProjectSettings2.Load(new ProjectSettingsFileInfo(SaveProject("$(ProjectDir)/prog")));
        using (var q = new ConnectionPool(SshSettingsStore.Default))
        using (var log = new BuildLogParser(new BuildLogSinks.ConsoleBuildLogSink(), BuildLogSinkFactory.CreateBuildLogSink(AdvancedBuildLogSinkRequestType.Launch, settings, null), null, null))
        using (var chv = new DebugLaunchContext(settings, q, new GDBSessionLaunchOptions(null), log, LaunchMode.Default, PathSegments.ContextKind.Default))
        {
            chv.d1(null);
        }

        // add(20, 22) is 42, and hello comes from the project's environment entry.
        Assert.Equal("42 hello", File.ReadAllText(Path.Combine(dir, "run", "result.txt")));
    }

    [Fact]
    public void StopsAtBreakpointAndReadsFrame()
    {
        using (var context = LoadProject("$(ProjectDir)/prog"))
        {
            var launch = context.q;
            launch.ApplySettings(null, false);
            var session = launch.Profile;
            ItemEventArgs stop = null;
            var stopped = new ManualResetEvent(false);
            // ManualResetEvent stays set, so a stop reported before WaitOne is still seen.
            session.StopReceived += (s, e) => { stop = e; stopped.Set(); };
            Assert.NotNull(session.Options.SetBreakpointByLocation("add"));

            launch.SetLogging(false);
            Assert.True(stopped.WaitOne(20000), "no stop reported");
            Assert.Equal(GDBController.KnownStopReason.Breakpoint, stop.Reason);

            CommandResult result = session.ExecuteMi("-stack-info-frame");
            Assert.True(result.Succeeded, result.ErrorMessage);
            // The MI result line is parsed into a tuple whose frame entry holds the function name
            // and the source line.
            var frame = (MiOutput.MiTuple)new MiOutput().Parse(result.ResultLine, true, true).Results.GetValue("frame");
            Assert.Equal("add", frame.GetString("func"));
            Assert.Equal(5, frame.GetInt("line", -1));
            // In frame 0 of add, a+b is 20 + 22.
            Assert.Equal("42", session.EvaluateExpression("a+b", stop.ThreadId, 0));
            // Frame 1 is main, where sum is a local.
            Assert.True(session.TryEvaluateAddress("&sum", out _, 1, stop.ThreadId), "main's local is not found in its frame");
        }
    }

    [Fact]
    public void BreaksIntoRunningProgram()
    {
        using (var context = LoadProject("$(ProjectDir)/prog", "result.txt spin"))
        {
            var launch = context.q;
            launch.ApplySettings(null, false);
            var session = launch.Profile;
            ItemEventArgs stop = null;
            var stopped = new ManualResetEvent(false);
            session.StopReceived += (s, e) => { stop = e; stopped.Set(); };

            launch.SetLogging(false);
            // The pause lets the program reach its spin loop before the break-in.
            Thread.Sleep(500);
            Assert.True(session.RequestBreakIn());
            Assert.True(stopped.WaitOne(20000), "no stop after the break-in");
            Assert.NotEqual(GDBController.KnownStopReason.Exited, stop.Reason);
            // The loop is in main, so the interrupted frame is main and the program has not
            // exited.
            Assert.Equal("main", stop.Function);
        }
    }

    [Fact]
    public void MissingProgramFailsToLoad()
    {
        using (var context = LoadProject("$(ProjectDir)/no-such-program"))
        {
            var error = Assert.Throws<Exception>(() => context.d1(null));
            // The missing file's name must appear in the error.
            Assert.Contains("no-such-program", error.Message);
        }
    }
    /// <summary>
    /// Symbols of shared libraries loaded only for those that the session's symbol filter
    /// (PromptHandler) accepts, as Linux sessions set it from the project's symbol settings.
    /// </summary>
    class LibraryFilter : IPromptHandler
    {
        /// <summary>
        /// Filled from whatever thread the session asks on, so it is locked on every access.
        /// </summary>
        public readonly System.Collections.Generic.List<string> Asked = new System.Collections.Generic.List<string>();

        public bool ShouldLoadSymbols(string libraryPath)
        {
            lock (Asked)
                Asked.Add(libraryPath);
            // Only the test library is accepted; every other library is refused.
            return libraryPath.Contains("libvgdbt");
        }
    }

    [Fact]
    public void LoadsSymbolsOfLibrariesThatTheFilterAccepts()
    {
        File.WriteAllText(Path.Combine(dir, "lib.c"), "int lib_value = 7;\nint lib_get(void) { return lib_value; }\n");
        File.WriteAllText(Path.Combine(dir, "libprog.c"), "int lib_get(void);\nint add(int a, int b) { return a + b; }\nint main() { return add(lib_get(), 1) == 8 ? 0 : 1; }\n");
        // The rpath lets the loader find libvgdbt.so in the temporary folder. add(7, 1) is 8, so
        // the program returns 0.
        foreach (var args in new[] { "-g -shared -fPIC -o libvgdbt.so lib.c", "-g -O0 -o libprog libprog.c -L. -lvgdbt -Wl,-rpath," + dir })
        {
            var gcc = Process.Start(new ProcessStartInfo("gcc", args) { WorkingDirectory = dir, UseShellExecute = false });
            gcc.WaitForExit();
            Assert.Equal(0, gcc.ExitCode);
        }

        using (var context = LoadProject("$(ProjectDir)/libprog"))
        {
            var launch = context.q;
            launch.ApplySettings(null, false);
            var session = launch.Profile;
            var filter = new LibraryFilter();
            session.PromptHandler = filter;
            ItemEventArgs stop = null;
            var stopped = new ManualResetEvent(false);
            // Stops with other reasons are ignored, so only the breakpoint in add releases the
            // wait.
            session.StopReceived += (s, e) => { if (e.Reason == GDBController.KnownStopReason.Breakpoint) { stop = e; stopped.Set(); } };
            Assert.NotNull(session.Options.SetBreakpointByLocation("add"));

            launch.SetLogging(false);
            Assert.True(stopped.WaitOne(20000), "no stop at the breakpoint");
            lock (filter.Asked)
                Assert.Contains(filter.Asked, p => p.EndsWith("/libvgdbt.so"));
            // lib_value reads 7 only because the filter let the library's symbols load.
            Assert.Equal("7", session.EvaluateExpression("lib_value", stop.ThreadId, 0));
        }
    }

    /// <summary>
    /// A Linux project's session (RemoteGdbSession) on this machine's gdb, with its commands of
    /// LinuxDebugger.xml beside the core: turning on the option of keeping the other threads from
    /// running while stepping locks GDB's scheduler on steps, turning it off sets GDB's default back.
    /// </summary>
    [Fact]
    public void LinuxSessionLocksTheSchedulerWhileStepping()
    {
        string file = Path.Combine(dir, "linux.vgdbsettings");
        new VisualGDBProjectSettings2
        {
            Debug = new RemoteDebugSubsystemSettings
            {
                SuppressTTYCreation = true,
                LaunchGDBSettings = new GDBLaunchParametersNewInstance { GDBExe = "gdb", DebuggedProgram = "$(ProjectDir)/prog", WorkingDirectory = "$(ProjectDir)/run", ProgramArguments = "result.txt" },
            },
        }.SaveAsOrThrow(file, true);
        var loaded = VisualGDBProjectSettings2.Load(new ProjectSettingsFileInfo(file));
        using (var context = new DebugLaunchContext(loaded, null, new GDBSessionLaunchOptions(null), null, LaunchMode.Default, PathSegments.ContextKind.Default))
        {
            // The session that RemoteDebugSession.CreateLaunchSession gives the context past its
            // edition check (which refuses without a licence, see the test below).
            var launch = new RemoteGdbSession(context, (RemoteDebugSubsystemSettings)loaded.Debug, context.LaunchOptions);
            // The private field is set by reflection so the context holds this session.
            typeof(DebugLaunchContext).GetField("_Session", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(context, launch);
            launch.ApplySettings(null, false);
            var session = launch.Profile;
            var stopped = new ManualResetEvent(false);
            session.StopReceived += (s, e) => stopped.Set();
            Assert.NotNull(session.Options.SetBreakpointByLocation("add"));
            launch.SetLogging(false);
            Assert.True(stopped.WaitOne(20000), "no stop reported");

            var host = new GdbCompletionHost(session, context);
            host.StepOverInterrupts = true;
            // gdb quotes the mode in its answer: step while StepOverInterrupts is on, replay once
            // it is off.
            Assert.Contains("\"step\"", string.Concat(session.ExecuteMiCapturingOutput("show scheduler-locking").ConsoleOutput));
            host.StepOverInterrupts = false;
            Assert.Contains("\"replay\"", string.Concat(session.ExecuteMiCapturingOutput("show scheduler-locking").ConsoleOutput));
        }
    }

    /// <summary>
    /// A Linux project debugged on this machine deploys nothing: its session lists no deployed items.
    /// </summary>
    [Fact]
    public void LocalLinuxSessionListsNoDeployedItems()
    {
        string file = Path.Combine(dir, "local.vgdbsettings");
        new VisualGDBProjectSettings2 { Debug = new RemoteDebugSubsystemSettings() }.SaveAsOrThrow(file, true);
        var loaded = VisualGDBProjectSettings2.Load(new ProjectSettingsFileInfo(file));
        using (var context = new DebugLaunchContext(loaded, null, new GDBSessionLaunchOptions(null), null, LaunchMode.Default, PathSegments.ContextKind.Default))
            Assert.Null(new RemoteGdbSession(context, (RemoteDebugSubsystemSettings)loaded.Debug, context.LaunchOptions).GetDeployedItems());
    }

    /// <summary>
    /// /launch of a Linux project goes to its remote session, whose edition check refuses without
    /// a licence.
    /// </summary>
    [Fact]
    public void LinuxProjectLaunchRefusesWithoutLicence()
    {
        LicenseExpiry.MarkExpired();
        string file = Path.Combine(dir, "remote.vgdbsettings");
        new VisualGDBProjectSettings2 { Debug = new RemoteDebugSubsystemSettings() }.SaveAsOrThrow(file, true);
        var loaded = VisualGDBProjectSettings2.Load(new ProjectSettingsFileInfo(file));
        using (var context = new DebugLaunchContext(loaded, null, new GDBSessionLaunchOptions(null), null, LaunchMode.Default, PathSegments.ContextKind.Default))
        {
            // The refusal is an OperationCanceledException whose stack trace passes through
            // RemoteDebugSession.CreateLaunchSession.
            var refused = Assert.Throws<OperationCanceledException>(() => context.q);
            Assert.Contains("RemoteDebugSession.CreateLaunchSession", refused.StackTrace);
        }
    }
}
