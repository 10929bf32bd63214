using ZalmeZa.Commands;

/// <summary>
/// The debugging scheme of a Linux project, as its wizard page and debug property page show it:
/// the computer that builds the program, the one that runs it under gdbserver (null when GDB runs
/// it where it is built), or the Windows Linux subsystem doing both.
/// </summary>
public class DebugLayoutController
{
	public readonly RemoteHostSettings BuildHost;
	public readonly RemoteHostSettings TargetHost;
	public readonly bool UsesLinuxSubsystem;

	public DebugLayoutController(RemoteHostSettings buildHost, RemoteHostSettings targetHost, bool usesLinuxSubsystem)
	{
		BuildHost = buildHost;
		TargetHost = targetHost;
		UsesLinuxSubsystem = usesLinuxSubsystem;
	}

	public DebugLayoutController(bool usesLinuxSubsystem)
		: this(null, null, usesLinuxSubsystem)
	{
	}
}
