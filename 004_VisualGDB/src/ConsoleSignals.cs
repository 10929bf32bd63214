/*
 * Detects console processes that mishandle Ctrl-C or Ctrl-Break signals and warns about them, and
 * sends break or terminate requests through named semaphores. CreateMonitor picks a monitor by
 * signal kind. The caller then reports each sent signal, handled signal, acknowledged exit and
 * process exit to it, and disposes it when done. RedirectToAgent rewrites a ProcessStartInfo so
 * that the wrapper at WrapperPath is launched with the real program as its first argument.
 */
using System;
using System.Diagnostics;
using System.Threading;

public static class ConsoleSignals
{
    public enum WarningKind { CtrlBreak = 0, CtrlC = 1 };
    public interface IWarningReporter { string ProjectName { get; } void ReportWarning(WarningKind Kind, string Message); };
    public interface ISignalMonitor : IDisposable { void SignalSent(); void ProcessExited(); void SignalHandled(); void AcknowledgeExit(); };
    class CtrlCMonitor : ISignalMonitor
    {
        const int CheckTimeoutMs = 3000;
        ManualResetEvent ShutdownEvent = new ManualResetEvent(false);
        bool PingReceived;
        DateTime LastPingTime;
        readonly object Sync = new object();
        IWarningReporter Reporter;
        /// <summary>
        /// Starts a polling thread that runs until Dispose sets ShutdownEvent or a warning has been
        /// reported.
        /// </summary>
        public CtrlCMonitor(IWarningReporter Reporter) { this.Reporter = Reporter; new Thread(CheckPing).Start(); }
        /// <summary>
        /// Overdue means a signal was sent and SignalHandled has not cleared the flag within 3000
        /// ms. For example, with a signal at t=0 and checks about every second, the first check
        /// after 3 s reports.
        /// </summary>
        bool IsOverdue() { lock (Sync) return PingReceived && (DateTime.Now - LastPingTime).TotalMilliseconds > CheckTimeoutMs; }
        void CheckPing()
        {
            try
            {
                // WaitOne returns true once Dispose sets the event, which ends the loop.
                // Exceptions from the reporter are swallowed.
                while (!ShutdownEvent.WaitOne(1000))
                    if (IsOverdue())
                    {
                        Reporter.ReportWarning(WarningKind.CtrlC, "Warning: a process is not responding to the Ctrl-C event sent by " + Reporter.ProjectName + ".\r\nPlease try switching to Ctrl-Break events in " + Reporter.ProjectName + " project properties.");
                        // Returning here reports the warning at most once per monitor.
                        return;
                    }
            }
            catch { }           
        }
        public void SignalSent() { lock (Sync) { LastPingTime = DateTime.Now; PingReceived = true; } }    
        public void Dispose() { ShutdownEvent.Set(); }
        public void AcknowledgeExit() { }
        public void SignalHandled() { PingReceived = false; }
        public void ProcessExited() { }
    };
    class CtrlBreakMonitor : ISignalMonitor
    {
        DateTime LastPingTime;
        bool Active;
        IWarningReporter Reporter;
        const int CheckTimeMs = 250;
        public CtrlBreakMonitor(IWarningReporter Reporter) { this.Reporter = Reporter; }
        public void SignalSent() { LastPingTime = DateTime.Now; }      
        public void SignalHandled() { }
        public void ProcessExited()
        {
            // Warns when the exit comes within 250 ms of the last signal and AcknowledgeExit was
            // never called. An exit at 100 ms warns; one at 300 ms does not. With no signal sent,
            // LastPingTime stays at its default, so no warning.
            if (!Active && (DateTime.Now - LastPingTime).TotalMilliseconds < CheckTimeMs)
                Reporter.ReportWarning(WarningKind.CtrlBreak, "Warning: a process terminated shortly after " + Reporter.ProjectName + " sent a Ctrl-Break event.\r\nPlease try switching to Ctrl-C events in " + Reporter.ProjectName + " project properties.");
        }
        public void Dispose() { }
        public void AcknowledgeExit() { Active = true; }
    };

    public static bool RedirectToAgent(string WrapperPath, bool KeepConsoleWindow, ProcessStartInfo Start)
    {
        if (WrapperPath == null || Start == null)
            return false;

        string RealFileName = Start.FileName;
        // Paths with spaces are quoted so the wrapper sees one argument. Already-quoted paths are
        // left unchanged.
        if (RealFileName.IndexOf(' ') != -1 && !RealFileName.StartsWith("\""))
            RealFileName = "\"" + RealFileName + "\"";
        if (KeepConsoleWindow)
            RealFileName = "/b " + RealFileName;

        // For example, FileName "C:\My App\a.exe" with Arguments "-x" becomes Arguments "\"C:\My
        // App\a.exe\" -x".
        Start.Arguments = RealFileName + " " + Start.Arguments;
        Start.FileName = WrapperPath;
        return true;
    }

    public static bool SignalBreak(int ProcessID)
    {
        try
        {
            // Opens or creates the semaphore named after the process ID and raises its count by
            // one. Any exception yields false.
            Semaphore Pong = new Semaphore(0, int.MaxValue, string.Format("VisualGDBAgent_Break_{0}", ProcessID));
            Pong.Release();
            Pong.Close();
            return true;
        }
        catch
        {
            return false;
        }
    }
    public static bool SignalTerminate(int ProcessID)
    {
        try
        {
            Semaphore Pong = new Semaphore(0, int.MaxValue, string.Format("VisualGDBAgent_Terminate_{0}", ProcessID));
            Pong.Release();
            Pong.Close();
            return true;
        }
        catch
        {
            return false;
        }
    }
    public static ISignalMonitor CreateMonitor(bool UseCtrlBreak, IWarningReporter Reporter)
    {
        if (UseCtrlBreak)
            return new CtrlBreakMonitor(Reporter);
        else
            return new CtrlCMonitor(Reporter);
    }
};
