using ZalmeZa.Commands;
using Dravidor.GUI.Portable.Legacy;

/// <summary>
/// The services over a host's connections to remote machines (ProjectWizardComponent.Remote).
/// </summary>
public class RemoteHostServices
{
	readonly ConnectionPool _Connections;

	public RemoteHostServices(ConnectionPool connections)
	{
		_Connections = connections;
		MountPointResolver = new MountPointResolver(connections);
	}

	/// <summary>
	/// A connection to the Linux machine (or WSL distribution) from the host's pool.
	/// </summary>
	public CommandRunner2 OpenLinuxConnection(RemoteHostSettings host, ConnectionMode mode, IItemizedProgressReporter progress) => _Connections.Connect(host, mode, progress);

	public MountPointResolver MountPointResolver { get; }
}
