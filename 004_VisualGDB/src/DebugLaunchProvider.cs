/// <summary>
/// A project model that starts its own debug session for a configuration when the IDE debugs the
/// project (part 016's ConfigProvider, through the configuration's DebugLaunch): the Vitis project.
/// </summary>
internal interface DebugLaunchProvider
{
	bool IsConfigurationSupported(DeviceInfo cfg);

	/// <summary>
	/// The flag is set for a start without debugging.
	/// </summary>
	void StartDebugSession(DeviceInfo cfg, bool startupDebugging);
}
