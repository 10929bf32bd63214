using BSPEngine;
using VisualGDB.Backend.Subsystems;

/// <summary>
/// The toolchain of a configuration's build settings as the project properties change it
/// (ProjectConfiguration.ToolchainHandler): whether a newly chosen toolchain can be tested before
/// the settings are saved, and the move of the build settings from one toolchain to another.
/// </summary>
internal class ToolchainSettingsHandler
{
	readonly ProjectConfiguration _Configuration;

	public ToolchainSettingsHandler(ProjectConfiguration configuration)
	{
		_Configuration = configuration;
	}

	/// <summary>
	/// True when the configuration's build subsystem builds with a managed toolchain and that
	/// toolchain is installed here.
	/// </summary>
	public bool CanTestToolchain => _Configuration.DebugSubsystem?.SupportsManagedToolchain == true && _Configuration.Toolchain != null;

	/// <summary>
	/// A toolchain definition that older project files keep inside the build settings belongs to
	/// the toolchain it was written for: once the settings name another toolchain, it is dropped, so
	/// that the named toolchain is the one used.
	/// </summary>
	public void MigrateBuildSettings(ToolchainKey oldToolchain, ToolchainKey newToolchain, BuildSubsystemSettingsBase settings)
	{
		var withToolchain = settings as BuildSubsystemSettingsWithToolchain;
		if (withToolchain == null || oldToolchain.Equals(newToolchain))
			return;
		withToolchain.ToolchainID = newToolchain;
		withToolchain.Toolchain = null;
	}
}
