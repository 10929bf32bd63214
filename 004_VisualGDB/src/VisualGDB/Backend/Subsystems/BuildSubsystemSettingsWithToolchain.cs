using BSPEngine;

namespace VisualGDB.Backend.Subsystems
{
	/// <summary>
	/// Build settings that name the toolchain the project is built with.
	/// </summary>
	public class BuildSubsystemSettingsWithToolchain : BuildSubsystemSettingsBase
	{
		public ToolchainKey ToolchainID;

		/// <summary>
		/// A toolchain definition stored in the project itself (older project files); when set and
		/// ToolchainID is empty, the project registers it and saves the key it gets.
		/// </summary>
		public Toolchain Toolchain;
	}
}
