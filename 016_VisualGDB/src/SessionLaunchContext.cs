using System;
using VisualGDB;
using VisualGDB.Backend.Subsystems;

/// <summary>
/// The launch options of one session the IDE side starts itself (attaching to a process, a test
/// run that the test host asked for): the options the engine takes, plus what only this side
/// holds: the test run that asked for the session, and what to do with GDB's session before the
/// program is started (attaching to the process when no project says how).
/// </summary>
internal class SessionLaunchContext : GDBSessionLaunchOptions
{
	/// <summary>
	/// The test run of the test host that this session serves; null for other sessions.
	/// </summary>
	public TestHostInfo TestCommand;

	/// <summary>
	/// Called with GDB's session once it runs, before the program is started; null for none.
	/// </summary>
	public Action<GdbSession2> BeforeLaunch;

	public SessionLaunchContext(IDELevelProjectInfoForDebugging projectInfo)
		: base(projectInfo)
	{
	}
}
