using System;
using System.Threading;

/// <summary>
/// Raised while a caller waits for GDB; a handler may end the wait.
/// </summary>
public class DebuggerStopEventArgs : EventArgs
{
    public readonly ResponseSession Session;
    public readonly string Command;
    public readonly bool IsCritical;
    public readonly EventWaitHandle WaitHandle;
    public readonly TimeSpan Elapsed;
    public bool Handled;
    public bool StopWaiting;

    public DebuggerStopEventArgs(ResponseSession session, string command, bool isCritical, EventWaitHandle waitHandle, TimeSpan elapsed)
    {
        Session = session;
        Command = command;
        IsCritical = isCritical;
        WaitHandle = waitHandle;
        Elapsed = elapsed;
    }
}
