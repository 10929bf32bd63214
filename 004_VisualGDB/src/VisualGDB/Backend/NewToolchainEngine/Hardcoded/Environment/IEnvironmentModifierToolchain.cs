namespace VisualGDB.Backend.NewToolchainEngine.Hardcoded.Environment
{
	/// <summary>
	/// A managed toolchain that brings tools of its own into the build environment (the Pico SDK
	/// toolchain with its ninja); nothing asks it for more than the kind.
	/// </summary>
	public interface IEnvironmentModifierToolchain
	{
	}
}
