using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using MeldeTia;
using Xunit;

/// <summary>
/// The IDE's debugger model over a GDB session of Debian's gdb: the threads of a stop, their call
/// stacks, the thread the debugger shows, and expressions translated through it.
/// </summary>
public class DebugSessionModelTests : IDisposable
{
    const string Program = @"
#include <pthread.h>
#define SQUARE(x) ((x) * (x))
volatile int result;
void *worker(void *arg)
{
    int n = (int)(long)arg;
    result = SQUARE(n);
    return 0;
}
int main(void)
{
    pthread_t thread;
    pthread_create(&thread, 0, worker, (void *)7);
    pthread_join(thread, 0);
    return result - 49;
}
";

    readonly string dir = Path.Combine(Path.GetTempPath(), "dsmtest-" + Path.GetRandomFileName());

    public DebugSessionModelTests()
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "prog.c"), Program);
        var gcc = Process.Start(new ProcessStartInfo("gcc", "-g3 -O0 -pthread -o prog prog.c") { WorkingDirectory = dir, UseShellExecute = false });
        gcc.WaitForExit();
        Assert.Equal(0, gcc.ExitCode);
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    static RegexPatterns GdbPatterns()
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
    public void ListsThreadsAndFramesOfAStopAndTranslatesExpressionsAtIt()
    {
        var session = new GdbSession2(new GDBController.GDBSettings(), GdbPatterns());
        var model = new DebugSessionModel();
        model.Attach(session);
        var events = new List<FlagEventArgs>();
        var contextEvent = new AutoResetEvent(false);
        model.DebugContextEvent += (s, e) => { lock (events) events.Add(e); contextEvent.Set(); };

        using (var gdb = new RunOptions("gdb", "-q -nx --interpreter=mi2", dir, null, session, null, RunOptions.OutputFraming.Lines, null, null))
        {
            gdb.Start();
            Assert.True(session.AttachTransport(gdb, true));
            Assert.True(session.ExecuteMi("-file-exec-and-symbols prog").Succeeded);
            Assert.NotNull(session.Options.SetBreakpointByLocation("worker"));
            Assert.Same(session, Assert.Single(model.InnerSessions));

            string error;
            Assert.True(session.Run(out error), error);
            Assert.True(WaitFor(events, contextEvent, e => e is FlagEventArgs.Empty2), "no stop reported");

            // Both threads are listed; the worker, which hit the breakpoint, is the current one.
            IDebugStopModel stop = model.LastStopModel;
            Assert.Equal(2, stop.Threads.Length);
            DebugThread worker = stop.CurrentThread;
            Assert.Equal("2", worker.Id.UserVisibleID);
            Assert.Equal("worker", worker.LocationInfo.Summary);
            DebugThread main = stop.Threads.Single(t => t != worker);
            Assert.Equal("1", main.Id.UserVisibleID);
            Assert.Equal("prog", main.Id.Name);

            // A view that needs the worker's frames asks for them; the stack view's filter works on
            // their descriptions.
            var framesLoaded = new ManualResetEvent(false);
            ThreadInfoEventArgs loaded = null;
            worker.InfoChanged += (s, e) => { loaded = e; framesLoaded.Set(); };
            Assert.Null(worker.CallStack);
            worker.RequestedFields |= AccessFlags.Enabled;
            Assert.True(framesLoaded.WaitOne(20000), "no frames loaded");
            Assert.Equal(ThreadInfoChangeFlags.CallStack, loaded.Fields);
            DebugStackFrame top = worker.CallStack[0];
            Assert.Equal("worker", top.FunctionName);
            Assert.Equal(Path.Combine(dir, "prog.c") + ":7", top.File.ToString());
            Assert.Equal("worker(arg = 0x7) Line 7", top.Description);
            var wrapper = new GardaTec.Debugging.ToolWindows.PresentableStackFrameWrapper(top, null);
            Assert.True(wrapper.ApplyFilter("WORK"));
            Assert.False(wrapper.ApplyFilter("main"));

            // A macro is expanded as GDB knows it at the stop; an expression without one keeps
            // no translation.
            LocalizedString square = LocalizedString.Translate("SQUARE(n)", model);
            Assert.Equal("SQUARE(n)", square.Original);
            Assert.Equal("((n) * (n))", square.Text);
            Assert.Null(LocalizedString.Translate("n", model).Translation);

            // Activating the main thread selects it in GDB too.
            main.Activate();
            Assert.Same(main, model.LastStopModel.CurrentThread);
            Assert.Contains(events, e => e is FlagEventArgs.FlagChanged f && f.Flag);
            Assert.Contains("current-thread-id=\"1\"", session.ExecuteMi("-thread-info").ResultLine);

            // Resuming clears the context; the program's exit ends the stop model.
            Assert.True(session.TryContinue(out error), error);
            Assert.True(WaitFor(events, contextEvent, e => e is FlagEventArgs.Cleared && model.LastStopModel == null), "no exit reported");
        }
    }

    static bool WaitFor(List<FlagEventArgs> events, AutoResetEvent signal, Func<FlagEventArgs, bool> condition)
    {
        DateTime deadline = DateTime.Now.AddSeconds(20);
        while (DateTime.Now < deadline)
        {
            lock (events)
                if (events.Any(condition))
                {
                    events.Clear();
                    return true;
                }
            signal.WaitOne(500);
        }
        return false;
    }
}
