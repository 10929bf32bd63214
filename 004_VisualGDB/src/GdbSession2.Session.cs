using System;
using System.Collections.Generic;
using MeldeTia;

public partial class GdbSession2 : GdbSession
{
    /// <summary>
    /// Default sets the breakpoints the session needs for itself (the step-into-new-instance
    /// entry); FakeLoading leaves the target's breakpoints alone.
    /// </summary>
    public enum BreakpointMode
    {
        Default,
        FakeLoading,
    }

    /// <summary>
    /// What this GDB was found to accept while the session ran.
    /// </summary>
    public class EvaluationOptions
    {
        /// <summary>
        /// GDB accepts the -f (pending) option of -break-insert.
        /// </summary>
        public bool Value = true;
        /// <summary>
        /// GDB rejected the index range of -var-list-children, so children are listed whole.
        /// </summary>
        public bool NoRangeSupport;
    }

    public readonly BreakpointMode Mode;
    public readonly BreakpointManager Options;
    readonly List<PendingDeletion> trackedVariables = new List<PendingDeletion>();
    readonly List<BreakpointUpdate> loadedLibraries = new List<BreakpointUpdate>();
    readonly EvaluationOptions expandState = new EvaluationOptions();
    readonly SerializableRegex outputPattern = new SerializableRegex("^([^ \t]+)[ \t]+([^ \t].*)$");
    /// <summary>
    /// The expression of the program counter, as a variable object is created on it.
    /// </summary>
    protected string Label = "$pc";
    /// <summary>
    /// Steps over functions without debug information when smart stepping is on.
    /// </summary>
    readonly DebugSession o;
    BreakpointManager.Breakpoint2 cachedEntry;
    bool? isEnabled2;
    PrimitiveTypeSizes state;
    readonly object LastResult = new object();
    CommandOptions2 activeContext;
    int lockOwnerThreadId = -1;
    bool flavorUnsupported;
    bool isCompleted;
    bool? backtracePastMain;
    EventHandler<ChangeArgs> u;

    public GdbSession2(GDBController.GDBSettings settings, RegexPatterns patterns, BreakpointMode mode = BreakpointMode.Default) : base(patterns, settings)
    {
        Mode = mode;
        Options = new BreakpointManager(this);
        CommandFiltering += Options.InterceptStepCommand;
        if (Settings.EnableSmartStepping)
            o = new DebugSession();
    }

    public bool FakeLoadingMode
    {
        get { return Mode == BreakpointMode.FakeLoading; }
    }
}
