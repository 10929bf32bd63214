/*
 * Adds stepping and stop hooks, a memory write-probe, breakpoint scoping and setting toggles to a
 * GDB session. Step arms the optional observer o, then delegates to the base step. OnTargetStopped
 * runs the base handler first, then tells o either to begin a check, when a resume is pending, or
 * that the target stopped. TryReadMemory writes a random pointer-sized value and reads it back to
 * test whether an address is writable. The nested manager part holds breakpoint state and wraps
 * target commands in pending scopes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using MeldeTia.Tools;

public partial class GdbSession2 : GdbSession
{
    public static string ProductName = "VisualGDB";

    public override bool Step(StepKind kind, int thread, bool flag, out string error)
    {
        if (o != null)
        {
            // Kinds with numeric value 0 or 1 arm o with false, Finish arms it with true, and any
            // other kind leaves o unarmed.
            if ((uint)kind <= 1u)
                o.Arm(this, thread, false);
            else if (kind == StepKind.Finish)
                o.Arm(this, thread, true);
        }
        return base.Step(kind, thread, flag, out error);
    }

    protected override void OnTargetStopped(ItemEventArgs e, StopContext context)
    {
        base.OnTargetStopped(e, context);
        if (o == null)
            return;

        // A pending resume means the stop may be transient, so o is asked to check the thread
        // instead of being given the stop reason.
        if (HasPendingResume())
            o.BeginCheck(this, e.ThreadId);
        else
            o.OnStopped(this, e.ThreadId, e.Reason, context.Number);
    }

    public static string TrimTrailingQuote(string text)
    {
        if (text != null)
        {
            // Text after the last quote is dropped and the quote itself is kept, so the text 'x
            // "ab" tail' passes '"ab"' onward; null or quote-free text comes back unchanged.
            int index = text.LastIndexOf('"');
            if (index != -1)
                return ResponseSession.ExtractQuotedText(text.Substring(0, index + 1));
        }
        return text;
    }

    public void Complete()
    {
        IsCompleted = true;
    }

    public bool IsCompleted
    {
        get { return isCompleted; }
        private set { isCompleted = value; }
    }

    public virtual bool IsEnabled
    {
        get { return Options.HasBreakpoints; }
    }

    public void SetEntries(List<BreakpointFilter> filters)
    {
        Options.filters = filters;
    }

    protected IDisposable BeginBreakpointScope()
    {
        // Breakpoints are disabled only when GDB keeps them always inserted (case-insensitive
        // "on") and at least one is enabled; otherwise null is returned, which a using block
        // accepts.
        if (StringComparer.InvariantCultureIgnoreCase.Compare(GetGdbSetting("breakpoint always-inserted"), "on") == 0)
        {
            BreakpointManager.Breakpoint2[] enabledBreakpoints = DataExtensions.ArrayWhere<BreakpointManager.Breakpoint2>(Options.GetBreakpoints(true), breakpoint => breakpoint.IsEnabled);
            if (!DataExtensions.IsNullOrEmpty<BreakpointManager.Breakpoint2>(enabledBreakpoints))
                return Options.DisableBreakpoints(enabledBreakpoints);
        }
        return null;
    }

    public bool TryReadMemory(ulong address, bool restoreOriginalValue)
    {
        string expression = string.Format("*((void **)0x{0:x})", address);
        string error;
        VariableObject variable = RunCommandByKind(expression, -1, -1, out error, null);
        if (variable == null)
            return false;

        ulong originalValue;
        if (!GDBController.GDBWorkaroundDatabase.ParseAddr(GetVariableValue(variable), out originalValue))
            return false;

        Random random = new Random();
        ulong testValue;
        do
        {
            // Each Next() is below int.MaxValue, so bits 31 and 63 are always zero; the loop only
            // ensures the value differs from the original.
            testValue = (uint)random.Next() | (ulong)(uint)random.Next() << 32;
        }
        while (testValue == originalValue);

        ulong mask;
        // The 8-byte case is separate because C# masks a 64-bit shift count to 6 bits, so 1ul <<
        // 64 would yield 1. For 4-byte pointers the mask is 0xFFFFFFFF.
        if (PrimitiveTypes.PointerSize != 8)
            mask = (1ul << PrimitiveTypes.PointerSize * 8) - 1ul;
        else
            mask = ulong.MaxValue;

        if (!TryAssignValue(variable, string.Format("0x{0:x}", testValue & mask), out error))
            return false;

        // The read-back happens before the restore, so it reflects the test value.
        string readBack = EvaluateExpression(expression, -1, -1, true);
        if (restoreOriginalValue)
            TryAssignValue(variable, string.Format("0x{0:x}", originalValue & mask), out error);

        ulong actualValue;
        if (!GDBController.GDBWorkaroundDatabase.ParseAddr(readBack, out actualValue))
            return false;

        return (actualValue & mask) == (testValue & mask);
    }

    public void SetBacktracePastMain(bool enabled)
    {
        // The cached flag avoids resending the GDB command when nothing changes.
        if (backtracePastMain == enabled)
            return;
        SetGdbOption("backtrace past-main", enabled ? "on" : "off");
        backtracePastMain = enabled;
    }

    private void ReleaseCommandOptions()
    {
        lock (LastResult)
        {
            // Only the thread recorded as owner clears the context; calls from other threads do
            // nothing.
            if (lockOwnerThreadId == Thread.CurrentThread.ManagedThreadId)
            {
                activeContext = default(CommandOptions2);
                lockOwnerThreadId = -1;
            }
        }
    }

    public partial class BreakpointManager
    {
        private GdbSession2 Owner;
        private PendingBreakpointCommand activeScope;
        private BreakpointsChangedHandler breakpointsChanged;
        private bool updating;
        private Action<BreakpointRequest, Breakpoint2> breakpointCreated;
        private EventHandler<BreakpointChangedEventArgs> breakpointChanged;
        private CatchpointSet catchpoints;
        internal List<BreakpointFilter> filters;
        private CatchpointSummary catchpointSummary;

        public IDisposable BeginScope(ResponseSession.TargetCommand command)
        {
            return new PendingBreakpointCommand(this, command);
        }

        public BreakpointListenerBase LibraryTable
        {
            get { return sharedLibraryTracker; }
        }
    }
}
