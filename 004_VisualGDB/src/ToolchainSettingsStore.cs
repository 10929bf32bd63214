using BSPEngine;
using VisualGDB.Interfaces.Plugins;

/// <summary>
/// Where an MSBuild project keeps the toolchain that its configurations build with: the
/// ToolchainID and ToolchainVersion properties, which FindToolchain.props maps to ToolchainDir
/// (ToolchainResolver.UpdateToolchainPropsFile).
/// </summary>
internal class ToolchainSettingsStore
{
	/// <summary>
	/// Writes the key to the configuration; an empty version matches any version of that ID.
	/// </summary>
	public static void ApplyToolchainKey(IVCConfiguration config, ToolchainKey key)
	{
		config.SetCustomPropertyValue("ConfigurationGeneral", "ToolchainID", key.ID ?? "");
		config.SetCustomPropertyValue("ConfigurationGeneral", "ToolchainVersion", key.Version ?? "");
	}
}
