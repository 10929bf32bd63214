using BSPEngine;
using VisualGDB.Wizard.Toolchains;

namespace VisualGDB.Backend.NewToolchainEngine
{
	/// <summary>
	/// A toolchain that the user described by the paths of its programs (CustomToolchain.xml); a
	/// shared one is stored in the team settings.
	/// </summary>
	public class CustomToolchain
	{
		public string Name;
		public ToolchainType Type;
		public ToolchainDefinition Toolchain;
		public bool IsShared;

		/// <summary>
		/// The compiler version of the packaged toolchain the definition was made from; empty for
		/// one described from scratch.
		/// </summary>
		public string Version => Toolchain?.BSPToolchainObject?.Toolchain?.GCCVersion ?? "";

		public override string ToString() => Name;
	}
}
