/// <summary>
/// A build configuration that a project without an MSBuild configuration list (ESP-IDF, mbed,
/// Arduino, Vitis...) offers at run time. The configuration manager falls back to these names
/// when no stored configuration names them.
/// </summary>
public interface DeviceInfo
{
	string ImplicitConfigurationName { get; }
	string ImplicitPlatformName { get; }

	/// <summary>
	/// Whether the configuration builds for debugging (the IDE lists it as debug-only or
	/// release-only); null when the configuration does not tell.
	/// </summary>
	bool? IsDebug { get; }
}
