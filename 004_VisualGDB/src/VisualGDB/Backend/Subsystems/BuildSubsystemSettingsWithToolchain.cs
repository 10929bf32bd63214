using BSPEngine;

namespace VisualGDB.Backend.Subsystems
{
	/// <summary>
	/// Build settings that name the toolchain the project is built with.
	/// </summary>
	public class BuildSubsystemSettingsWithToolchain : BuildSubsystemSettingsBase
	{
		public ToolchainKey ToolchainID;
	}
}
