/// <summary>
/// The JSON platform file (platform.spr) of a Vitis platform project: the platform, its
/// hardware hand-off file and the domains of each system.
/// </summary>
public class VitisPlatformDefinition
{
	public string platformName;
	public string deviceType;
	public string platIntHandOff;
	public SystemDefinition[] systems;

	public class SystemDefinition
	{
		public DomainDefinition[] domains;
	}

	public class DomainDefinition
	{
		public string domainName;
		public string processors;
		public string os;
		public string domType;
		public string arch;
	}
}
