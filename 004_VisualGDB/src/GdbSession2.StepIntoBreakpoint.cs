/*
 * Sets the step-into-new-instance breakpoint from Settings, except in FakeLoading mode, and hooks
 * WalkFrames to StopPrepared only when that breakpoint resolves to locations.
 */
using System;

public partial class GdbSession2 : GdbSession
{
    private void SetStepIntoBreakpoint()
    {
        if (this.Mode == BreakpointMode.FakeLoading)
            return;

        string sValueToStepInto = this.Settings.StepIntoNewInstanceEntry;
        if (sValueToStepInto == null || sValueToStepInto.Length <= 0)
            return;

        // A non-null cachedEntry means the breakpoint is already set, so repeat calls add no
        // second breakpoint or handler.
        if (this.cachedEntry != null)
            return;

        string sError;
        this.cachedEntry = this.Options.TrySetBreakpoint(sValueToStepInto, out sError, false, false);
        if (this.cachedEntry == null || !this.cachedEntry.HasLocations)
        {
            WriteLog("Warning: could not set a breakpoint on " + sValueToStepInto + ". 'Step into new instance' will not work.", true, GdbStreamKind.Warning, null, DateTime.MinValue);
            if (this.cachedEntry != null)
            {
                // Cleared so a later call can try again.
                this.Options.DeleteBreakpoint(this.cachedEntry);
                this.cachedEntry = null;
            }
            return;
        }

        this.StopPrepared += new BreakpointChangeHandler(this.WalkFrames);
    }
}
