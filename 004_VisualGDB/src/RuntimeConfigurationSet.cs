using System.Linq;

/// <summary>
/// The configurations that a project offers at run time (its ConfigurationSet), as the
/// configuration manager uses them: the configuration and platform names that stand when no
/// stored configuration names any, in the order the project lists them.
/// </summary>
public class RuntimeConfigurationSet
{
	public readonly ConfigurationSet Source;

	public RuntimeConfigurationSet(ConfigurationSet source)
	{
		Source = source;
	}

	public string[] RegularConfigurationNames => Names(c => c.ImplicitConfigurationName);

	public string[] PlatformConfigurationNames => Names(c => c.ImplicitPlatformName);

	string[] Names(System.Func<DeviceInfo, string> name)
	{
		return (Source?.Configurations ?? new DeviceInfo[0]).Select(name).Where(n => !string.IsNullOrEmpty(n)).Distinct().ToArray();
	}
}
