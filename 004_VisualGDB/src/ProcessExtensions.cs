/*
 * Exposes a process handle as a WaitHandle, which is signaled when the process exits, without
 * taking ownership of it.
 */
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32.SafeHandles;

public static class ProcessExtensions
{
    public static WaitHandle ToWaitHandle(this Process p)
    {
        return new ManualResetEvent(false) { SafeWaitHandle = new SafeWaitHandle(p.Handle, false) };
    }
}
