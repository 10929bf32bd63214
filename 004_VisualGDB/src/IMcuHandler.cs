using BSPEngine;

/// <summary>
/// A project instance (ITemplateProvider) that keeps a device configuration of its own: a build
/// subsystem hands it the device and its property values that an edit of the configuration set
/// (CMakeBuildSubsystem.ApplyState).
/// </summary>
internal interface IMcuHandler
{
	void ApplyMcuConfiguration(LoadedBSP.ConfiguredMCU mcu);
}
