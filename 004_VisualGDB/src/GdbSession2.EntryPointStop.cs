/*
 * Recognizes when a stop lands on the cached entry breakpoint, raises it as an entry-point stop
 * event, and deletes that breakpoint when state is cleared or on request. WalkFrames reads
 * cachedEntry, which OnStateCleared and ReleaseCurrent atomically swap to null before deleting, so
 * only one caller deletes it.
 */
using static MiOutput;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

public partial class GdbSession2 : GdbSession
{
    void WalkFrames(ResponseSession a, StopContext b)
    {
        MiResponse ak = b.Notification;
        if (ak == null || ak.Results == null)
            return;

        if (cachedEntry == null || !cachedEntry.HasLocations)
            return;

        bool am;
        if (b.Number == cachedEntry.Number)
            am = true;
        else
        {
            ulong bj = ak.Results.GetULong("frame.addr");
            ulong[] by = cachedEntry.FilteredLocations
                .Select(location => location.Address)
                .Where(address => address != 0)
                .ToArray();
            // Clearing bit 0 lets a frame address with its low bit set match, e.g. 0x8001 matches
            // a location at 0x8000.
            am = bj != 0 && by.Contains(bj & ~1UL);
        }

        if (!am)
            return;

        foreach (var dh in cachedEntry.FilteredLocations)
        {
            List<BreakpointManager.Breakpoint2> dt = Options.GetBreakpointsForAddress(dh.Address);
            if (dt == null || dt.Count == 0)
                continue;
            // Another breakpoint sharing any location makes the stop ambiguous, so no entry-point
            // event is raised.
            if (dt.Count > 1 || dt[0] != cachedEntry)
                return;
        }

        var w = ItemEventArgs.Create(b.Thread.Id, GDBController.KnownStopReason.EntryPoint);
        w.Notification = ak;
        w.Extra = cachedEntry;
        b.Reason = GDBController.KnownStopReason.EntryPoint;
        SetStopEvent(w);
    }

    protected override void OnStateCleared(ExecutionState2 a)
    {
        // The breakpoint survives a clear unless the entry point was already reached.
        if (EntryPointReached)
        { var ak = Interlocked.Exchange(ref cachedEntry, null); if (ak != null) Options.DeleteBreakpoint(ak); }
        base.OnStateCleared(a);
    }

    public virtual void OnNavigating(int b, ref string a)
    {
    }

    public virtual string GetCacheKey(GdbDebugger.SharedLibrary2 a)
    {
        return null;
    }

    public void ReleaseCurrent() 
    {
        var ak = Interlocked.Exchange(ref cachedEntry, null);
        if (ak != null)
            Options.DeleteBreakpoint(ak);
    }

} 
