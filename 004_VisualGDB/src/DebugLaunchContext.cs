using System;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Settings;

/// <summary>
/// The context of one debug launch of a project (/launch, /trace, unit test runs): the project
/// context with the launch options, and the debug session it starts.
/// </summary>
internal class DebugLaunchContext : PathSegments
{
	public readonly GDBSessionLaunchOptions LaunchOptions;
	public readonly wp4 Driver;
	IDebugLaunchSession _Session;

	public DebugLaunchContext(VisualGDBProjectSettings2 settings, ConnectionPool connections, GDBSessionLaunchOptions options, ActionRunnerBase output, wp4 driver, ContextKind kind)
		: base(settings, connections, output, kind, ContextFlags.Default, options?.ProjectInfo)
	{
		LaunchOptions = options;
		Driver = driver;
	}

	/// <summary>
	/// The debug session, started on first use.
	/// </summary>
	public IDebugLaunchSession q => _Session ?? (_Session = StartSession());

	/// <summary>
	/// Starts the session and runs the program until the session ends.
	/// </summary>
	public void d1(DebugCustomizationSettings customization)
	{
		IDebugLaunchSession session = q;
		session.a4(customization ?? new DebugCustomizationSettings(), false);
		session.y1_2(true);
	}

	IDebugLaunchSession StartSession()
	{
		// Starting GDB for a project goes through the debug subsystems of its settings (local,
		// remote, embedded), whose launchers this build does not hold yet.
		throw new NotSupportedException("Cannot start a debug session for " + ProjectDirectory + ": this build has no GDB session launcher for the project's debug settings");
	}
}
