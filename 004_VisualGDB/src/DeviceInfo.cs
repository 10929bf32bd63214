/// <summary>
/// A build configuration that a project without an MSBuild configuration list (ESP-IDF, mbed,
/// Arduino, Vitis...) offers at run time. The configuration manager falls back to these names
/// when no stored configuration names them.
/// </summary>
public interface DeviceInfo
{
	string ImplicitConfigurationName { get; }
	string ImplicitPlatformName { get; }
}
