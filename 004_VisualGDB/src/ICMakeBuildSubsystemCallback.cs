using System.Collections.Generic;
using CMakeVariable = CMakeConfiguration.CMakeVariable;

/// <summary>
/// A project subsystem that adds its own variables to a CMake configuration (the Pico SDK
/// subsystem); CMakeConfigurationBuilder finds it through PathSegments.GetSubsystem.
/// </summary>
interface ICMakeBuildSubsystemCallback
{
	/// <summary>
	/// Adds to the cache variables and the runtime environment after the extension variables.
	/// </summary>
	void PopulateDebugEntries(PathSegments project, List<CMakeVariable> variablesToSet, List<CMakeVariable> variablesToPassToVSBuild);

	/// <summary>
	/// Adds the SDK's toolchain setup to the context's lists after the bootstrapping variables.
	/// </summary>
	void AddCMakeSettings(ToolchainSetupContext context);
}
