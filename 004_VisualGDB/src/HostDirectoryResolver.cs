/// <summary>
/// The well-known directories of a Linux host, such as the one where files go that need no
/// lasting place (the default deployment directory of a new project).
/// </summary>
public class HostDirectoryResolver
{
	public readonly string HostName;

	HostDirectoryResolver(string hostName)
	{
		HostName = hostName;
	}

	public static HostDirectoryResolver Create(string hostName) => new HostDirectoryResolver(hostName);

	public string TemporaryDirectory => "/tmp";
}
