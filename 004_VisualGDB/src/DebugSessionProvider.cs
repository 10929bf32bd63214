using BSPEngine;
using VisualGDB.Backend.NewToolchainEngine;

/// <summary>
/// A project subsystem that brings its own debug methods and debug session settings (the Pico
/// SDK project): the embedded debug subsystem asks it for the configured method when the device's
/// BSP and the system BSP do not have it, and lets it make the session's settings.
/// </summary>
internal interface DebugSessionProvider
{
	/// <summary>
	/// The subsystem's own method of the reference's ID; null when it has none of that ID.
	/// </summary>
	LoadedBSP.LoadedDebugMethod FindDebugMethodByID(DebugMethodReference method);

	/// <summary>
	/// The session settings for the toolchain and build environment; null to use the default ones.
	/// </summary>
	DebugSession3 CreateStartupCommandCreator(ManagedToolchain toolchain, BuildEnvironment environment);
}
