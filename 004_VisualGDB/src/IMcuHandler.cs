using BSPEngine;

/// <summary>
/// A project instance (ITemplateProvider) that keeps a device configuration of its own: a build
/// subsystem hands it the edit of the device configuration (the ESP-IDF project's sdkconfig values)
/// that the configuration pages made (CMakeBuildSubsystem.ApplyState).
/// </summary>
internal interface IMcuHandler
{
	void ApplyMcuConfiguration(McuMessage configuration);
}
