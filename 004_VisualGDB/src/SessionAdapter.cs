using System;

/// <summary>
/// The GDB debug session of the IDE's debugger (016 names it TestSession, 014 GdbSession; the
/// engine gets it from DebugSessionWrapper.Launch): the launch (LaunchContext: the project, its
/// debug session and the log of its consoles) and each GDB session object that the launch makes
/// (SessionObjectChanged: the running one, then anew when the session restarts), so that the GDB
/// session window follows GDB's log; Result is the session as the tool windows and commands see it.
/// </summary>
public class SessionAdapter : DebugSessionWrapper
{
	internal SessionAdapter(DebugLaunchContext session)
		: base(session)
	{
		session.q.StateChanged += s => m_SessionObjectChanged?.Invoke(s);
		Result = new GdbCompletionHost(Session, session);
	}

	Action<ResponseSession> m_SessionObjectChanged;

	/// <summary>
	/// GDB runs before the session is made (DebugSessionWrapper.Launch), so a new handler is first
	/// given the running GDB session, then each one the launch makes anew.
	/// </summary>
	public event Action<ResponseSession> SessionObjectChanged
	{
		add
		{
			m_SessionObjectChanged += value;
			value?.Invoke(Session);
		}
		remove { m_SessionObjectChanged -= value; }
	}

	/// <summary>
	/// The session as the IDE's tool windows and commands attach to it.
	/// </summary>
	public GdbCompletionHost Result { get; }

	/// <summary>
	/// The session as the IDE's commands drive it (a resume to a location, a memory window's
	/// accessor): the same object as Result, which 014 calls DebugSession in both uses.
	/// </summary>
	public GdbCompletionHost Engine => Result;

	/// <summary>
	/// A resume places the temporary breakpoint that the IDE's command asked for (Result's
	/// TemporaryBreakpoint), so the program stops there.
	/// </summary>
	protected override void OnResuming()
	{
		string location = Result.TemporaryBreakpoint;
		if (string.IsNullOrEmpty(location))
			return;
		string error;
		if (Session.Options.TrySetBreakpoint(location, out error, false, true) == null)
			throw new Exception(error ?? "GDB could not set a temporary breakpoint at " + location);
	}

	/// <summary>
	/// Set when a memory view is opened on the session: values are to be shown in hex.
	/// </summary>
	public bool UseHexMode { get; set; }

	/// <summary>
	/// A step that the IDE's command prepared as an instruction step (Result's
	/// PrepareInstructionStep) steps one instruction.
	/// </summary>
	protected override GdbDebugger.StepKind OnStepping(GdbDebugger.StepKind kind)
	{
		if (!Result.TakeInstructionStep())
			return kind;
		if (kind == GdbDebugger.StepKind.StepInto)
			return GdbDebugger.StepKind.StepInstruction;
		if (kind == GdbDebugger.StepKind.Next)
			return GdbDebugger.StepKind.NextInstruction;
		return kind;
	}

	/// <summary>
	/// Runs the callback with the debugged program's context once the program has stopped for the
	/// first time (at once when it already has): the call stack needs a stopped program.
	/// </summary>
	internal void WhenReady(Action<SessionContext> callback)
	{
		EventHandler<SessionStoppedEventArgs> handler = null;
		handler = (sender, e) =>
		{
			Stopped -= handler;
			callback(Result.GetCommandContext());
		};
		Stopped += handler;
		if (GetSessionState() == GDBSessionState.Stopped)
		{
			Stopped -= handler;
			callback(Result.GetCommandContext());
		}
	}
}
