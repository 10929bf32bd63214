/// <summary>
/// The configurations that a project offers at run time (its ConfigurationSet), as the
/// configuration manager uses them: the configuration and platform names that stand when no
/// stored configuration names any (a reset to defaults gives them).
/// </summary>
public class RuntimeConfigurationSet
{
	public readonly ConfigurationSet Source;

	public readonly string[] RegularConfigurationNames;

	public readonly string[] PlatformConfigurationNames;

	public RuntimeConfigurationSet(ConfigurationSet source, string[] regularConfigurationNames, string[] platformConfigurationNames)
	{
		Source = source;
		RegularConfigurationNames = regularConfigurationNames;
		PlatformConfigurationNames = platformConfigurationNames;
	}
}
