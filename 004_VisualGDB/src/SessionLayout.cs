using ZalmeZa.Commands;

/// <summary>
/// Where a debug session runs: the machine that builds the program, the one that runs it under
/// gdbserver (null when it runs on the build machine), or the Windows Subsystem for Linux.
/// </summary>
public class SessionLayout
{
	public readonly RemoteHostSettings BuildHost;
	public readonly RemoteHostSettings DebugHost;
	public readonly bool InLinuxSubsystem;

	public SessionLayout(RemoteHostSettings buildHost, RemoteHostSettings debugHost, bool inLinuxSubsystem)
	{
		BuildHost = buildHost;
		DebugHost = debugHost;
		InLinuxSubsystem = inLinuxSubsystem;
	}

	public SessionLayout(bool inLinuxSubsystem)
		: this(null, null, inLinuxSubsystem)
	{
	}
}
