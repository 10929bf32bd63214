/*
 * Drives DebugSessionModel against a real gdb in MI mode over a small pthread C program, which
 * each test instance compiles into its own temporary folder. RunToWorker swaps the global action
 * runner and attaches the model to a new GdbSession2. It then starts gdb, loads the program, sets
 * one breakpoint, runs and waits for the model's stop event. After that it hands a Stop record to
 * the test body and restores the runner. Model event handlers fill the Stop's lists from the
 * session's side, while the test thread waits on them through WaitFor and WaitUntil, each bounded
 * to about twenty seconds. The xUnit collection keeps these tests from running in parallel with
 * others of the same collection.
 */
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
/// stacks (for the thread view and the stack view), the thread the debugger shows, and expressions
/// translated and completed through it.
/// </summary>
[Collection("AppHost")]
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
const char *label = ""worker"";
";

    /// <summary>
    /// xUnit builds a new instance per test, so each test gets a fresh random folder and its own
    /// compiled copy.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "dsmtest-" + Path.GetRandomFileName());

    public DebugSessionModelTests()
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "prog.c"), Program);
        // -g3 keeps macro definitions, which the SQUARE translation needs, and -O0 keeps n and arg
        // readable in the frame. -no-pie links the program at fixed addresses and -pthread links
        // pthread_create.
        var gcc = Process.Start(new ProcessStartInfo("gcc", "-g3 -O0 -pthread -no-pie -o prog prog.c") { WorkingDirectory = dir, UseShellExecute = false });
        gcc.WaitForExit();
        // A failed compile fails the constructor and so every test of the class.
        Assert.Equal(0, gcc.ExitCode);
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// The model over a GDB session stopped where the worker thread starts.
    /// </summary>
    class Stop
    {
        /// <summary>
        /// Filled by RunToWorker before the body runs. Worker and Main stay null when the
        /// breakpoint is not at worker.
        /// </summary>
        public DebugSessionModel Model;
        public GdbSession2 Session;
        public DebugThread Worker, Main;
        /// <summary>
        /// Written from event handlers and scanned by WaitFor, so every access takes a lock on the
        /// list itself.
        /// </summary>
        public readonly List<FlagEventArgs> Events = new List<FlagEventArgs>();
        public readonly AutoResetEvent ContextEvent = new AutoResetEvent(false);
        public readonly List<SessionEventArgs> Lifecycle = new List<SessionEventArgs>();
        /// <summary>
        /// Set once the model reports ResponseReceived, which the lifecycle test awaits after gdb
        /// exits.
        /// </summary>
        public readonly ManualResetEvent SessionEnded = new ManualResetEvent(false);
    }

    /// <summary>
    /// Runs the whole session setup around body. The gdb process lives only for the using block, so
    /// body must finish all its gdb work before returning.
    /// </summary>
    void RunToWorker(WatchFlags stackViewRequests, Action<Stop> body, string breakAt = "worker")
    {
        // The console runner replaces the global one for the session's life, and the finally block
        // puts the previous one back even when an assertion throws.
        var previousRunner = AppHost.ActionRunner;
        AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, null);
        var stop = new Stop { Session = new GdbSession2(new GDBController.GDBSettings(), GdbSessionTests.GdbPatterns()), Model = new DebugSessionModel() };
        stop.Model.DebugLifecycleEvent += (s, e) => { stop.Lifecycle.Add(e); if (e is SessionEventArgs.ResponseReceived) stop.SessionEnded.Set(); };
        stop.Model.DebugContextEvent += (s, e) => { lock (stop.Events) stop.Events.Add(e); stop.ContextEvent.Set(); };
        stop.Model.Attach(stop.Session);
        stop.Model.DebuggerRequests = stackViewRequests;
        try
        {
            // -q drops the banner, -nx skips gdb's init files, and the MI2 interpreter gives the
            // machine-readable output the session parses line by line.
            using (var gdb = new RunOptions("gdb", "-q -nx --interpreter=mi2", dir, null, stop.Session, null, RunOptions.OutputFraming.Lines, null, null))
            {
                gdb.Start();
                Assert.True(stop.Session.AttachTransport(gdb, true));
                Assert.True(stop.Session.ExecuteMi("-file-exec-and-symbols prog").Succeeded);
                Assert.NotNull(stop.Session.Options.SetBreakpointByLocation(breakAt));
                string error;
                Assert.True(stop.Session.Run(out error), error);
                // Empty2 is the model's stop notification, and WaitFor clears the event list when
                // it matches, so later waits only see newer events.
                Assert.True(WaitFor(stop.Events, stop.ContextEvent, e => e is FlagEventArgs.Empty2), "no stop reported");
                if (breakAt == "worker")
                {
                    // The worker hit the breakpoint, so it is the current thread, and Single
                    // demands exactly one other thread.
                    stop.Worker = stop.Model.LastStopModel.CurrentThread;
                    stop.Main = stop.Model.LastStopModel.Threads.Single(t => t != stop.Worker);
                }
                body(stop);
            }
        }
        finally
        {
            AppHost.ActionRunner = previousRunner;
        }
    }

    [Fact]
    public void ThreadViewListsTheThreadsOfAStopWithTheirFramesAndActivatesOne()
    {
        RunToWorker(WatchFlags.None, stop =>
        {
            // Both threads are listed; the worker, which hit the breakpoint, is the current one.
            Assert.Equal(2, stop.Model.LastStopModel.Threads.Length);
            // gdb numbers threads from 1 in creation order, so main is 1 and the worker 2.
            Assert.Equal("2", stop.Worker.Id.UserVisibleID);
            Assert.Equal("worker", stop.Worker.LocationInfo.Summary);
            Assert.Equal("1", stop.Main.Id.UserVisibleID);
            // The main thread carries the process name, which is the program file prog.
            Assert.Equal("prog", stop.Main.Id.Name);

            // The view asks for a thread's frames when it is expanded; the stack view's filter works
            // on their descriptions.
            var framesLoaded = new ManualResetEvent(false);
            ThreadInfoEventArgs loaded = null;
            stop.Worker.InfoChanged += (s, e) => { loaded = e; framesLoaded.Set(); };
            // Frames are not fetched until a view asks for them.
            Assert.Null(stop.Worker.CallStack);
            // Setting the Enabled bit is the request, and InfoChanged reports it with CallStack as
            // the changed field.
            stop.Worker.RequestedFields |= AccessFlags.Enabled;
            Assert.True(framesLoaded.WaitOne(20000), "no frames loaded");
            Assert.Equal(ThreadInfoChangeFlags.CallStack, loaded.Fields);
            DebugStackFrame top = stop.Worker.CallStack[0];
            Assert.Equal("worker", top.FunctionName);
            Assert.Equal(Path.Combine(dir, "prog.c") + ":7", top.File.ToString());
            // The description is the function, its arguments and the line, and arg is a void
            // pointer, so 7 shows as 0x7.
            Assert.Equal("worker(arg = 0x7) Line 7", top.Description);
            var wrapper = new GardaTec.Debugging.ToolWindows.PresentableStackFrameWrapper(top, null);
            // The filter ignores case, so WORK matches worker, while main appears nowhere in the
            // description.
            Assert.True(wrapper.ApplyFilter("WORK"));
            Assert.False(wrapper.ApplyFilter("main"));

            // Activating the main thread selects it in GDB too.
            stop.Main.Activate();
            Assert.Same(stop.Main, stop.Model.LastStopModel.CurrentThread);
            // FlagChanged with Flag true is raised for the newly current thread.
            Assert.Contains(stop.Events, e => e is FlagEventArgs.FlagChanged f && f.Flag);
            // The session's own -thread-info shows gdb's current thread moved to 1 as well.
            Assert.Contains("current-thread-id=\"1\"", stop.Session.ExecuteMi("-thread-info").ResultLine);
        });
    }

    [Fact]
    public void ThreadViewFollowsThreadsStartingAndExitingWhileTheProgramRuns()
    {
        // Breaking at main means only one thread exists yet, so Worker and Main are left unset.
        RunToWorker(WatchFlags.None, stop =>
        {
            IDebugStopModel atMain = stop.Model.LastStopModel;
            DebugThread main = Assert.Single(atMain.Threads);
            var changes = new List<ItemsEventArgs<DebugThread>.ItemsReplacedEventArgs>();
            atMain.ThreadsChanged += (s, e) => changes.Add((ItemsEventArgs<DebugThread>.ItemsReplacedEventArgs)e);
            // Set before resuming, because the thread list of the stop model taken at main must
            // change while the program runs.
            stop.Model.ContinuousExecutionRequests = WatchFlags.Modified;

            // The worker starts while the program runs to its breakpoint.
            Assert.NotNull(stop.Session.Options.SetBreakpointByLocation("worker"));
            string error;
            Assert.True(stop.Session.TryContinue(out error), error);
            Assert.True(WaitFor(stop.Events, stop.ContextEvent, e => e is FlagEventArgs.Empty2), "no stop reported");
            // One replacement with no old items means a thread was added: the worker, numbered 2,
            // appended after main.
            var started = Assert.Single(changes);
            Assert.Null(started.OldItems);
            Assert.Equal("2", Assert.Single(started.NewItems).Id.UserVisibleID);
            Assert.Equal(new[] { main, started.NewItems[0] }, atMain.Threads);

            // The worker exits, then the main thread, as the program runs on to its end.
            IDebugStopModel atWorker = stop.Model.LastStopModel;
            DebugThread worker = atWorker.CurrentThread;
            var exits = new List<ItemsEventArgs<DebugThread>.ItemsReplacedEventArgs>();
            atWorker.ThreadsChanged += (s, e) => exits.Add((ItemsEventArgs<DebugThread>.ItemsReplacedEventArgs)e);
            Assert.True(stop.Session.TryContinue(out error), error);
            // A Cleared event with no stop model left marks the program's exit.
            Assert.True(WaitFor(stop.Events, stop.ContextEvent, e => e is FlagEventArgs.Cleared && stop.Model.LastStopModel == null), "no exit reported");
            // main joins the worker, so the worker's exit comes first, as the same object, and
            // main's second, and the old stop model ends with no threads.
            Assert.Equal(2, exits.Count);
            Assert.Same(worker, Assert.Single(exits[0].OldItems));
            Assert.Null(exits[0].NewItems);
            Assert.Equal("1", Assert.Single(exits[1].OldItems).Id.UserVisibleID);
            Assert.Empty(atWorker.Threads);
        }, "main");
    }

    [Fact]
    public void StackViewGetsTheFramesOfTheCurrentThreadAtEachStop()
    {
        // Hidden asks for the stack view's frames without function arguments; Locked is added
        // later to get them with arguments.
        RunToWorker(WatchFlags.Hidden, stop =>
        {
            // Without function arguments first; asking for them lists the frames again.
            Assert.True(WaitUntil(() => stop.Worker.StackFrameLocationsAndFunctionArguments != null), "no stack view frames");
            // Without arguments the description has empty parentheses; the same frame shows arg =
            // 0x7 once Locked is requested.
            Assert.Equal("worker() Line 7", stop.Worker.StackFrameLocationsAndFunctionArguments[0].Description);
            Assert.Null(stop.Worker.Status);
            // Only the current thread's frames are listed for the stack view, and main is not
            // current yet.
            Assert.Null(stop.Main.StackFrameLocationsAndFunctionArguments);
            var stackLoaded = new ManualResetEvent(false);
            stop.Worker.InfoLoaded += (s, e) => { if (e.Fields == ThreadInfoChangeFlags.StackLocationsAndVariables) stackLoaded.Set(); };
            stop.Model.DebuggerRequests |= WatchFlags.Locked;
            Assert.True(stackLoaded.WaitOne(20000), "no frames with arguments");
            Assert.Equal("worker(arg = 0x7) Line 7", stop.Worker.StackFrameLocationsAndFunctionArguments[0].Description);

            // The thread activated next is the one shown.
            stop.Main.Activate();
            Assert.True(WaitUntil(() => stop.Main.StackFrameLocationsAndFunctionArguments != null), "no stack view frames of the activated thread");
            Assert.Contains(stop.Main.StackFrameLocationsAndFunctionArguments, f => f.FunctionName == "main");

            // Activating a frame selects it (and its thread) in GDB and has the IDE open it; a frame
            // activated for the call stack view only opens nothing.
            var gui = new RecordingGui();
            stop.Model.GUI = gui;
            DebugStackFrame mainFrame = stop.Main.StackFrameLocationsAndFunctionArguments.Single(f => f.FunctionName == "main");
            // main is below pthread_join in the main thread's stack, so its level is above 0.
            Assert.True(mainFrame.Level > 0);
            mainFrame.EnsureLocation(FrameActivationMode.Source);
            // Source activation selects the frame in gdb, whose current frame level then matches,
            // and asks the GUI to show it.
            Assert.Contains("level=\"" + mainFrame.Level + "\"", stop.Session.ExecuteMi("-stack-info-frame").ResultLine);
            Assert.Equal(new[] { (mainFrame, FrameActivationMode.Source) }, gui.Shown);
            // InCallStackViewOnly still selects the frame and its thread in gdb, making the worker
            // current again, but adds no GUI entry.
            stop.Worker.StackFrameLocationsAndFunctionArguments[0].EnsureLocation(FrameActivationMode.InCallStackViewOnly);
            Assert.Same(stop.Worker, stop.Model.LastStopModel.CurrentThread);
            Assert.Contains("func=\"worker\"", stop.Session.ExecuteMi("-stack-info-frame").ResultLine);
            Assert.Single(gui.Shown);

            // The solution's limits cut the frames and have them listed in batches.
            int mainDepth = stop.Main.StackFrameLocationsAndFunctionArguments.Length;
            // More than two frames are needed for the limit of 2 to cut anything.
            Assert.True(mainDepth > 2);
            var settings = new TaskSource<SettingsRoot>();
            // A batch size of 1 with a limit of 2 gives two InfoLoaded events, holding levels 0
            // and 1.
            settings.Item.Thresholds.StackFrameBatchSize = 1;
            settings.Item.Thresholds.MaxStackFrames = 2;
            stop.Model.Workspace = new Workspace(settings);
            int batches = 0;
            var limitedLoaded = new ManualResetEvent(false);
            stop.Main.InfoLoaded += (s, e) => { if (++batches == 2) limitedLoaded.Set(); };
            stop.Main.Activate();
            Assert.True(limitedLoaded.WaitOne(20000), "no batches");
            Assert.True(WaitUntil(() => stop.Main.StackFrameLocationsAndFunctionArguments.Length == 2), "frames past the limit");
            Assert.Equal(new[] { 0, 1 }, stop.Main.StackFrameLocationsAndFunctionArguments.Select(f => f.Level));
            // The pause gives any further batch time to arrive, and the count must still be 2.
            Thread.Sleep(500);
            Assert.Equal(2, batches);
        });
    }

    class Workspace : IWorkspaceWithPreferences
    {
        readonly object settings;
        public Workspace(object settings) { this.settings = settings; }
        /// <summary>
        /// Hands the one settings object back for whatever type is asked, by cast, so it only works
        /// when that object is a container of T.
        /// </summary>
        public IEntityContainer<T> LoadPreferences<T>() where T : class, new() => (IEntityContainer<T>)settings;
    }

    class RecordingGui : DebuggerGuiService
    {
        /// <summary>
        /// Only ShowFrameLocation records anything; the other members are no-ops.
        /// </summary>
        public readonly List<(DebugStackFrame, FrameActivationMode)> Shown = new List<(DebugStackFrame, FrameActivationMode)>();
        public void ShowToolWindow(DebuggerGuiCommand command) { }
        public void ShowFrameLocation(DebugStackFrame frame, FrameActivationMode mode) => Shown.Add((frame, mode));
        public void NavigateToLocation(VisualGDBExtensibility.FileAndLine location) { }
    }

    [Fact]
    public void LiveWatchReadsAGlobalOfTheProgramAtItsSymbol()
    {
        RunToWorker(WatchFlags.None, stop =>
        {
            // gdb gives the address of result in the worker's frame 0, and 1234 is written as 4
            // bytes in host byte order.
            ulong address = ulong.Parse(stop.Session.EvaluateExpression("(unsigned long)&result", stop.Worker.Id.Number, 0));
            Assert.True(stop.Session.WriteMemory(address, BitConverter.GetBytes(1234), 4));
            using (var engine = new LiveWatchEngine(stop.Session, Path.Combine(dir, "prog")))
            {
                var controller = new VisualGDB.GUI.AdvancedAnalysis.LiveWatch.LiveWatchController();
                controller.Initialize(engine);
                // The live watch finds result through the program file's symbols, at the same
                // address gdb reported, and reads the 1234 written before.
                var result = controller.AddLiveVariable("result");
                Assert.Equal(address, result.Address);
                Assert.Equal("1234", result.Value);
            }
        });
    }

    [Fact]
    public void MemoryViewReadsAndWritesTheProgramsMemory()
    {
        RunToWorker(WatchFlags.None, stop =>
        {
            IDebugMemoryAccessor memory = stop.Model.MemoryManager;
            Assert.Equal(IntPtr.Size, ((IPageLoader)memory).MaxRetries);
            var address = new ILoadRequest.DwordAddress(ulong.Parse(stop.Session.EvaluateExpression("(unsigned long)&result", stop.Worker.Id.Number, 0)));

            // The write reports 4 bytes written, and gdb then reads 1234 from result.
            Assert.Equal(4, memory.WriteMemoryAsync(address, BitConverter.GetBytes(1234), MemoryRequestKind.Memory).Result);
            Assert.Equal("1234", stop.Session.EvaluateExpression("result", stop.Worker.Id.Number, 0));
            Assert.Equal(BitConverter.GetBytes(1234), memory.ReadMemoryAsync(address, 4, MemoryRequestKind.Memory).Result.Buffer);
            // Memory that is not mapped gives no bytes.
            Assert.Null(memory.ReadMemoryAsync(new ILoadRequest.DwordAddress(0), 4, MemoryRequestKind.Memory).Result.Buffer);
        });
    }

    [Fact]
    public void WatchExpressionsAreTranslatedAndCompletedAtAStop()
    {
        RunToWorker(WatchFlags.None, stop =>
        {
            // A macro is expanded as GDB knows it at the stop; an expression without one keeps no
            // translation.
            LocalizedString square = LocalizedString.Translate("SQUARE(n)", stop.Model);
            Assert.Equal("SQUARE(n)", square.Original);
            Assert.Equal("((n) * (n))", square.Text);
            // n holds no macro, so there is no translation.
            Assert.Null(LocalizedString.Translate("n", stop.Model).Translation);

            // The word under the caret is completed from the program's symbols.
            int caret = 7;
            var completion = GardaTec.Debugging.ToolWindows.ExpressionCompletionHelper.StartCompletionSession(true, stop.Model, false, null, "n + res", ref caret, 's');
            Assert.NotNull(completion);
            WaitUntil(() => completion.FilteredSuggestions != null);
            var suggestion = Assert.Single(completion.FilteredSuggestions, c => c.RawValue == "result");
            string text = "n + res";
            completion.Commit(ref text, ref caret, suggestion, '\t');
            // res is replaced by result, making the text 10 characters long with the caret at its
            // end.
            Assert.Equal("n + result", text);
            Assert.Equal(10, caret);
            caret = 3;
            // No symbol starts with zzq, so no completion session is started.
            Assert.Null(GardaTec.Debugging.ToolWindows.ExpressionCompletionHelper.StartCompletionSession(true, stop.Model, false, null, "zzq", ref caret, 'q'));
        });
    }

    [Fact]
    public void ModelFollowsItsSessionFromAttachToEnd()
    {
        RunToWorker(WatchFlags.None, stop =>
        {
            // Attaching opens exactly one inner session, reported as Opened followed by
            // RequestReceived carrying it.
            InnerDebugSessionModel inner = Assert.Single(stop.Model.InnerSessions);
            Assert.IsType<SessionEventArgs.Opened>(stop.Lifecycle[0]);
            Assert.Same(inner, Assert.IsType<SessionEventArgs.RequestReceived>(stop.Lifecycle[1]).Request);

            // Resuming clears the context; the program's exit ends the stop model.
            string error;
            Assert.True(stop.Session.TryContinue(out error), error);
            Assert.True(WaitFor(stop.Events, stop.ContextEvent, e => e is FlagEventArgs.Cleared && stop.Model.LastStopModel == null), "no exit reported");

            // GDB's end ends the session under the model.
            stop.Session.ExecuteMi("-gdb-exit");
            Assert.True(stop.SessionEnded.WaitOne(20000), "no session end reported");
            Assert.Same(inner, ((SessionEventArgs.ResponseReceived)stop.Lifecycle.Last()).Response);
            Assert.Empty(stop.Model.InnerSessions);
        });
    }

    [Fact]
    public void WatchValuesAreReadInTheStoppedFrameWhenPresentedWithTheirPreviews()
    {
        RunToWorker(WatchFlags.None, stop =>
        {
            // arg is 7 at this stop, so the first watch gives 7 × 6 = 42. label is a string
            // global, and no_such_name is not known to the frame.
            var watches = new ExpressionCollection(new ExpressionContext(stop.Model, null, null), new[] { "(long)arg * 6", "label", "no_such_name" });
            DebugExpressionNode[] nodes = watches.Model.Nodes.ToArray();
            int loaded = 0;
            nodes[0].ValidValueLoaded += () => loaded++;

            // A value is read when its row is presented, and once only until the next stop.
            watches.OnNodesPresented(nodes);
            Assert.Equal("42", nodes[0].ValueText);
            // Presenting the same rows again reads nothing, so ValidValueLoaded has still fired
            // once.
            watches.OnNodesPresented(nodes);
            Assert.Equal(1, loaded);

            // A string's default preview is its text; a pointer also offers the memory it points to.
            ExpressionPreviews previews = nodes[1].Previews;
            var text = Assert.IsAssignableFrom<ZalmeZa.Debugging.IStringExpressionDetail>(previews.DefaultPreview.Detail);
            Assert.Equal("worker", text.Preview.RawValue);
            // The pointer's memory preview is the second entry of AllPreviews.
            var memory = Assert.IsAssignableFrom<ZalmeZa.Debugging.IMemoryExpressionDetail>(previews.AllPreviews[1].Detail);
            Assert.NotEqual(0UL, memory.Address);

            // A name that the frame does not know has no value and nothing to preview.
            Assert.Null(nodes[2].ValueText);
            Assert.Null(nodes[2].Previews);
        });
    }

    [Fact]
    public void MemoryDocumentReadsTheProgramsMemoryByRowsAndWritesEditedWordsLittleEndian()
    {
        RunToWorker(WatchFlags.None, stop =>
        {
            var evaluator = new ExpressionContext(stop.Model, null, null).CreateEvaluator();
            ulong address = ((VisualGDBExpressions.ExpressionValue.Integral)evaluator.EvaluateExpression("(unsigned long)&result", null)).Value;
            var document = new GardaTec.Debugging.ToolWindows.DebugMemoryDocument(stop.Model);
            var changed = new AutoResetEvent(false);
            document.ContentsChanged += (s, e) => changed.Set();
            // The row is anchored at the address of result; nothing is read when it is created.
            var row = document.GetRow(new GardaTec.Debugging.ToolWindows.LayoutRowRequest { ScrollbarAnchor = new GardaTec.Debugging.ToolWindows.VisualStudioScrollbarPosition(address), Parameters = new GardaTec.Debugging.ToolWindows.MemoryLayoutParameters(8, 4) });

            // Nothing is loaded until the view has presented the row.
            var exported = new MemoryStream();
            // -1 means the row has no bytes yet; after the layout pass the same call yields 4
            // bytes.
            Assert.Equal(-1, ((GardaTec.Debugging.ToolWindows.IExportableRow)row).TryExportRange(exported, 0, 1));
            document.OnLayoutPassCompleted(new[] { row });
            Assert.True(changed.WaitOne(20000), "the row was not read");
            Assert.Equal(4, ((GardaTec.Debugging.ToolWindows.IExportableRow)row).TryExportRange(exported, 0, 1));
            // The worker has not yet stored its square, so the zero-initialised global reads as
            // four zero bytes.
            Assert.Equal(new byte[4], exported.ToArray());

            // A word typed as hex is written least significant byte first.
            document.CommitEdit(row, 0, "0000012A", true);
            Assert.True(WaitUntil(() => evaluator.EvaluateExpression("result", null)?.ToString() == "298"), "the word was not written");
        });
    }

    [Fact]
    public void ThreadViewMarksTheInnermostFrameOfEachThreadAndTheFrameSelectedFurtherOut()
    {
        RunToWorker(WatchFlags.None, stop =>
        {
            foreach (var thread in new[] { stop.Worker, stop.Main })
                thread.RequestedFields |= AccessFlags.Enabled;
            Assert.True(WaitUntil(() => stop.Worker.CallStack != null && stop.Main.CallStack != null), "no frames loaded");
            // Every thread's innermost frame is marked: Current for the current thread and
            // OtherThread for the rest.
            Assert.Equal(ZalmeZa.Debugging.ObservableLineExecutionState.Current, stop.Worker.CallStack[0].SelectionState);
            Assert.Equal(ZalmeZa.Debugging.ObservableLineExecutionState.OtherThread, stop.Main.CallStack[0].SelectionState);

            // Selecting a frame further out in the other thread makes that thread current.
            DebugStackFrame mainFrame = stop.Main.CallStack.First(f => f.FunctionName == "main");
            var changed = new List<string>();
            mainFrame.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            // Selecting main's outer frame marks that frame SelectedParent, raising only
            // SelectionState. It makes main current, so the marks of both innermost frames swap.
            mainFrame.EnsureLocation(FrameActivationMode.InCallStackViewOnly);
            Assert.Equal(ZalmeZa.Debugging.ObservableLineExecutionState.SelectedParent, mainFrame.SelectionState);
            Assert.Equal(new[] { "SelectionState" }, changed);
            Assert.Equal(ZalmeZa.Debugging.ObservableLineExecutionState.Current, stop.Main.CallStack[0].SelectionState);
            Assert.Equal(ZalmeZa.Debugging.ObservableLineExecutionState.OtherThread, stop.Worker.CallStack[0].SelectionState);
        });
    }

    /// <summary>
    /// Polls up to 200 times with 100 ms between, about 20 seconds, then returns one final check of
    /// the condition.
    /// </summary>
    static bool WaitUntil(Func<bool> condition)
    {
        for (int i = 0; i < 200 && !condition(); i++)
            Thread.Sleep(100);
        return condition();
    }

    /// <summary>
    /// Scans under the list's lock, and on a match clears every collected event, including older
    /// non-matching ones. Otherwise it waits up to 500 ms on the signal, so a signal missed between
    /// checks costs only that delay, and it gives up after 20 seconds.
    /// </summary>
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
