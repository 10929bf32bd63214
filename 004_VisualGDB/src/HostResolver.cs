using BSPEngine;
using VisualGDB.Add_In;
using ZalmeZa.Commands;

/// <summary>
/// Helpers that settle which host and toolchain a saved setting stands for.
/// </summary>
static class HostResolver
{
	/// <summary>
	/// A Quick Debug preset for this machine that names its toolchain by ID alone would follow
	/// whichever version of it is installed; the version found now is written into the settings,
	/// so that the preset keeps debugging with it. True when the settings were changed that way
	/// and need to be saved.
	/// </summary>
	public static bool RequiresPresetSave(ProgramQuickDebugSettings settings)
	{
		if (RemoteHostSettings.IsValid(settings.RemoteHost) || string.IsNullOrEmpty(settings.ToolchainID.ID) || !string.IsNullOrEmpty(settings.ToolchainID.Version))
			return false;

		var toolchain = AppHost.FrameworkCatalog.Toolchains.CreateToolchainByID(settings.RemoteHost, null, settings.ToolchainID, default(ToolchainType), ContextFlags.Default);
		string version = toolchain?.Key.Version;
		if (string.IsNullOrEmpty(version))
			return false;

		settings.ToolchainID = new ToolchainKey(settings.ToolchainID.ID, version);
		return true;
	}
}
