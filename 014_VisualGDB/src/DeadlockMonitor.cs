/*
 * Watches for the thread that created this object becoming unresponsive. A Windows Forms timer on
 * that thread replaces the shared activity clock every 5 seconds, and it only ticks while that
 * thread pumps messages. A separate STA watcher thread polls the clock's age against the
 * configured timeout. After two stale checks in a row, it suspends the main thread, captures its
 * stack and shows a report window. Dispose stops the timer and signals the watcher to exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using VisualGDB.Common_GUI.WPF;

class DeadlockMonitor : IDisposable, IDeadlockInfoProvider
{
    System.Windows.Forms.Timer updater;
    Thread deadlockMonitorThread;
    /// <summary>
    /// Recorded in the constructor; this is the thread whose stack is captured.
    /// </summary>
    readonly Thread mainThread;

    /// <summary>
    /// Replaced on each tick rather than reset; the watcher reads elapsed time from whichever
    /// instance is current.
    /// </summary>
    ActivityClock lastActivityTime = new ActivityClock();
    System.Threading.ManualResetEvent terminated = new System.Threading.ManualResetEvent(false);

    public DeadlockMonitor()
    {
        mainThread = System.Threading.Thread.CurrentThread;
        updater = new System.Windows.Forms.Timer();
        updater.Interval = 5000;
        updater.Tick += Updater_Tick;
        updater.Enabled = true;

        deadlockMonitorThread = new System.Threading.Thread(deadlockWatcherProc) { ApartmentState = ApartmentState.STA };
        deadlockMonitorThread.Start();
    }

    private void deadlockWatcherProc()
    {
        int times = 0;
        // Waits a quarter of the timeout, capped at 1000 ms; for example, a 2000 ms timeout gives
        // 500 ms polls. The loop ends once Dispose sets the event.
        while (!this.terminated.WaitOne(Math.Min(1000, ExtensionHost.ServiceLocator.GetGlobals().Common.Other.DeadlockCheckTimeout / 4)))
        {
            // A timeout of zero turns checking off.
            if (ExtensionHost.ServiceLocator.GetGlobals().Common.Other.DeadlockCheckTimeout == 0)
                continue;

            long deltaMs = this.lastActivityTime.GetElapsedMilliseconds();
            if (deltaMs > ExtensionHost.ServiceLocator.GetGlobals().Common.Other.DeadlockCheckTimeout)
            {
                // The first stale check only counts, so a report needs two stale checks in a row;
                // any fresh check resets the count below.
                if (++times < 2)
                    continue;

                StackTrace updatedStackTrace = GetUpdatedStackTrace();
                // Skips when no stack could be captured, or when the setting asks to ignore stalls
                // with no frames from this assembly's directory.
                if (updatedStackTrace == null || (ExtensionHost.ServiceLocator.GetGlobals().Common.Other.IgnoreDeadlocksWithNoDravidorFrames && !ContainsDravidorFrames(updatedStackTrace)))
                    continue;

                using (DeadlockReportWindow.Controller controller = new DeadlockReportWindow.Controller(updatedStackTrace, this))
                {
                    ExtensionHost.ShowWindow(new DeadlockReportWindow() { DataContext = controller });
                }
            }
            else
            {
                times = 0;
            }
        }
    }

    /// <summary>
    /// Returns true if any frame's method is declared in an assembly whose path starts with this
    /// assembly's directory, compared case-insensitively. Any exception also counts as true, so the
    /// report is still shown.
    /// </summary>
    bool ContainsDravidorFrames(StackTrace updatedStackTrace)
    {
        try
        {
            string ourDir = Path.GetDirectoryName(typeof(DeadlockMonitor).Assembly.Location);
            for (int i = 0; i < updatedStackTrace.FrameCount; i++)
            {
                System.Reflection.MethodBase mb = updatedStackTrace.GetFrame(i).GetMethod();
                if (mb != null && mb.DeclaringType.Assembly.Location.StartsWith(ourDir, StringComparison.InvariantCultureIgnoreCase))
                    return true;
            }
            return false;
        }
        catch
        {
            return true;
        }
    }

    public void Dispose()
    {
        updater.Enabled = false;
        updater.Tick -= Updater_Tick;
        updater.Dispose();
        terminated.Set();
    }

    public StackTrace GetUpdatedStackTrace()
    {
        StackTrace trace = null;
        // Up to 10 attempts 100 ms apart, about one second in all; returns null if every attempt
        // fails.
        for (int i = 0; i < 10; i++)
        {
            trace = FreezeMainThread(mainThread);
            if (trace != null)
                break;
            System.Threading.Thread.Sleep(100);

        }
        return trace;
    }

    /// <summary>
    /// The thread is resumed in finally even if the capture throws. If resume fails, the trace is
    /// dropped, and any other failure also yields null.
    /// </summary>
    private static StackTrace FreezeMainThread(Thread mainThread)
    {
        StackTrace trace = null;
        try
        {
            mainThread.Suspend();
            try
            {
                trace = new StackTrace(mainThread, false);
            }
            catch { }
            finally
            {
                try
                {
                    mainThread.Resume();
                }
                catch
                {
                    trace = null;
                }
            }
        }
        catch
        {
        }
        return trace;
    }

    private void Updater_Tick(object sender, EventArgs e)
    {
        this.lastActivityTime = new ActivityClock();
    }


    public ActivityClock LastActivityTime { get { return lastActivityTime; } }
}
