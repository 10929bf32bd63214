/// <summary>
/// The services over a host's connections to remote machines (ProjectWizardComponent.Remote).
/// </summary>
public class RemoteHostServices
{
	public RemoteHostServices(ConnectionPool connections)
	{
		MountPointResolver = new MountPointResolver(connections);
	}

	public MountPointResolver MountPointResolver { get; }
}
