/// <summary>
/// Where a remote operation (IRemoteSource) runs: the machine it is connected to and the text the
/// results window shows for it beside the operation's status.
/// </summary>
public class EndpointInfo
{
	public readonly string Host;
	public readonly string Description;

	public EndpointInfo(string host, string description)
	{
		Host = host;
		Description = description;
	}

	public override string ToString() => Description ?? Host;
}
