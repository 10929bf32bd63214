/*
 * Hands the session's active thread context back to the command router on disposal or on Reset,
 * and declares empty overridable hooks for stop details.
 */
using System.Threading;

public partial class GdbSession : GdbDebugger
{
    protected override void ReleaseResources(ref bool released, bool disposing)
    {
        base.ReleaseResources(ref released, disposing);
        this.stateTracker.Clear();
        // During a detach or restart, the context stays assigned and is not released.
        if (!base.IsDetaching && !((CommandModel)this).IsRestarting)
        {
            // Swapping the field with null means only one caller gets a given context, so disposal
            // and Reset running at the same time release it at most once.
            GdbSession.Breakpoints.ThreadContext context = System.Threading.Interlocked.Exchange<GdbSession.Breakpoints.ThreadContext>(ref this.activeThreadContext, (GdbSession.Breakpoints.ThreadContext)null);
            if (context != null)
            {
                commandRouter.ReleaseThreadContext(context);
            }
        }
    }

    public virtual void OnStopInfo(int code, ref string info)
    {
    }

    public virtual string DescribeStop(DebugModel.BreakpointInfo breakpoint)
    {
        return null;
    }

    public void Reset()
    {
        GdbSession.Breakpoints.ThreadContext context = System.Threading.Interlocked.Exchange<GdbSession.Breakpoints.ThreadContext>(ref this.activeThreadContext, (GdbSession.Breakpoints.ThreadContext)null);
        if (context != null)
        {
            commandRouter.ReleaseThreadContext(context);
        }
    }
}
