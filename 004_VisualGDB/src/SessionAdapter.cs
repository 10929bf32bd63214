using System;

/// <summary>
/// The GDB debug session of the IDE's debugger (016 names it TestSession, 014 GdbSession; the
/// engine gets it from DebugSessionWrapper.Launch): the launch (LaunchContext: the project, its
/// debug session and the log of its consoles) and each GDB session object that the launch makes
/// (SessionObjectChanged: anew when the session restarts), so that the GDB session window follows
/// GDB's log; Result is the session as the tool windows and commands see it.
/// </summary>
public class SessionAdapter : DebugSessionWrapper
{
	internal SessionAdapter(DebugLaunchContext session)
		: base(session)
	{
		session.q.StateChanged += s => SessionObjectChanged?.Invoke(s);
		Result = new GdbCompletionHost(Session, session);
	}

	public event Action<ResponseSession> SessionObjectChanged;

	/// <summary>
	/// The session as the IDE's tool windows and commands attach to it.
	/// </summary>
	public GdbCompletionHost Result { get; }

	/// <summary>
	/// Set when a memory view is opened on the session: values are to be shown in hex.
	/// </summary>
	public bool UseHexMode { get; set; }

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
