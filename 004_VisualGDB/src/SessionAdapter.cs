using System;

/// <summary>
/// A debug session as it starts, as the IDE hands it to the GDB session window: the launch
/// (Session: the project, its debug session and the log of its consoles) and each GDB session
/// object that the launch makes (SessionObjectChanged: the launch makes it before GDB connects, and
/// anew when the session restarts), so that the window follows GDB's log from its first line.
/// </summary>
public class SessionAdapter
{
	internal SessionAdapter(DebugLaunchContext session)
	{
		Session = session;
		session.q.StateChanged += s => SessionObjectChanged?.Invoke(s);
	}

	internal DebugLaunchContext Session { get; }

	public event Action<ResponseSession> SessionObjectChanged;
}
