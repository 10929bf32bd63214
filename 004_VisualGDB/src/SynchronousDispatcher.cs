/*
 * Runs every dispatched action at once on the calling thread, so both invoke paths return only
 * after the action completes.
 */
using System;
using System.ComponentModel.Design;

public class SynchronousDispatcher : UiDispatcher
{
    readonly ILogger e;

    public SynchronousDispatcher(ILogger env)
    {
        this.e = env;
    }

    public override bool IsSynchronous { get { return true; } }

    protected override void BeginInvoke(Action aWhat, DispatchPriority InvokeFlags) { aWhat(); }

    protected override object Invoke(Func<object> aWhat) { return aWhat(); }

    /// <summary>
    /// No timer is created; callers always receive null.
    /// </summary>
    public override ITimer CreateTimer(double interval, EventHandler handler, bool repeat ) {
        return null;
    }
}
