using EnvDTE;
using BreakpointKind = GdbSession2.BreakpointManager.BreakpointKind;

internal partial class DebugIntegration
{
	/// <summary>
	/// The GDB session of the IDE's current debug session; null when none is running.
	/// </summary>
	public GdbCompletionHost FindAnyDebugSessionWrapper() => debugSession.CurrentSession?.Result;

	/// <summary>
	/// The user resumed the target from the GDB session window: the IDE's debugger resumes, and the
	/// execution command that the debug engine sends for it is replaced, once, by the user's
	/// command.
	/// </summary>
	public void SetLastResumeCommand(string command, bool force)
	{
		var session = FindAnyDebugSessionWrapper()?.Session;
		if (session == null)
			return;
		ResponseSession.CommandFilterHandler filter = null;
		filter = (ResponseSession sender, ref string executed, ref bool isAsync) =>
		{
			sender.CommandFiltering -= filter;
			executed = command;
		};
		session.CommandFiltering += filter;
		addIn.Dte2.Debugger.Go(force);
	}

	public void UpdateDriverSessionsFromGDBSession(GdbCompletionHost session)
	{
		(session?.Session as DriverSession)?.UpdateDriverState();
	}

	/// <summary>
	/// A breakpoint at a source line goes to the IDE at that line (GDB's lines are 1-based, as the
	/// IDE's are); any other breakpoint at its location expression (a function).
	/// </summary>
	public void AttachBreakpointLinesToProject(GdbSession2.BreakpointManager.BreakpointRequest breakpoint)
	{
		if (breakpoint.Kind == BreakpointKind.FileLine)
			addIn.Dte2.Debugger.Breakpoints.Add("", breakpoint.File, (int)breakpoint.Value, 1, "", dbgBreakpointConditionType.dbgBreakpointConditionTypeWhenTrue, "", "", 1, "", 0, dbgHitCountType.dbgHitCountTypeNone);
		else
			addIn.Dte2.Debugger.Breakpoints.Add(breakpoint.Expression, "", 1, 1, "", dbgBreakpointConditionType.dbgBreakpointConditionTypeWhenTrue, "", "", 1, "", 0, dbgHitCountType.dbgHitCountTypeNone);
	}
}
