using BSPEngine;

/// <summary>
/// The flags that a configuration's build subsystem builds with, as a new project or configuration
/// made from it takes them over (ProjectConfiguration.CreateToolchainEditContext).
/// </summary>
internal class ConfigurationExport
{
	public ToolFlags Flags;
}
