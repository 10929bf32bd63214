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

		public override string ToString() => Name;
	}
}
