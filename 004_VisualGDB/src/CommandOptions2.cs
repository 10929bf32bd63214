using System;
using System.Threading;

/// <summary>
/// How long a GDB command may run and how a waiting caller can break in. The default waits
/// without limit.
/// </summary>
public struct CommandOptions2
{
    /// <summary>
    /// Milliseconds after which the command is interrupted; 0 for no limit.
    /// </summary>
    public int Timeout;
    /// <summary>
    /// When set, the command is interrupted.
    /// </summary>
    public WaitHandle InterruptEvent;

    DateTime deadline;

    /// <summary>
    /// Set when the caller gave a limit or an interrupt event, rather than the defaults.
    /// </summary>
    public bool IsSpecified
    {
        get { return Timeout != 0 || InterruptEvent != null; }
    }

    public void Prepare()
    {
        deadline = Timeout > 0 ? DateTime.Now.AddMilliseconds(Timeout) : DateTime.MaxValue;
    }

    public WaitResult Wait(WaitHandle completion, int interval)
    {
        if (InterruptEvent == null)
        {
            if (completion.WaitOne(interval, false))
                return WaitResult.Completed;
        }
        else
        {
            int index = WaitHandle.WaitAny(new WaitHandle[] { completion, InterruptEvent }, interval, false);
            if (index == 0)
                return WaitResult.Completed;
            if (index == 1)
                return WaitResult.InterruptRequested;
        }

        if (Timeout > 0 && deadline != default(DateTime) && DateTime.Now >= deadline)
            return WaitResult.Expired;
        return WaitResult.Pending;
    }

    public enum WaitResult
    {
        Pending = 0,
        Completed = 1,
        InterruptRequested = 2,
        Expired = 3,
    }
}
