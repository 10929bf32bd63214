using System.Collections.Generic;
using VisualGDB.Backend.Subsystems.Build.CMake;
using CMakeVariable = CMakeConfiguration.CMakeVariable;

/// <summary>
/// What CMakeConfigurationBuilder hands to the project's subsystem when it sets up the toolchain
/// variables of a CMake configuration: the lists it fills (cache variables go on the CMake command
/// line, runtime variables into CMake's environment), the SDK extension of the project mode, and
/// the Python environment that runs the setup. The subsystem may replace SetupEnvironment and set
/// WriteRuntimeEnvironment; the builder reads both back.
/// </summary>
class ToolchainSetupContext
{
	public PathSegments Project;
	public CMakeBuildSubsystemSettings Settings;
	public ICMakeProjectModeSettingsExtension Extension;
	public List<CMakeVariable> CacheVariables;
	public List<CMakeVariable> RuntimeVariables;
	public PythonEnvironment SetupEnvironment;
	/// <summary>
	/// The project's local root directory (where the generated files are saved).
	/// </summary>
	public string LocalSourcesDirectory;
	public bool WriteRuntimeEnvironment;

	/// <summary>
	/// Takes the environment that an SDK gives its projects' builds (as the SDK's
	/// BuildCMakeEnvironment makes it): its variables go into CMake's environment, its CMake
	/// parameters onto the command line, and its tool directories onto the PATH list given.
	/// </summary>
	public void PopulateSDKReferenceFromSoftwareFile(BuildEnvironment3 environment, List<string> path)
	{
		foreach (var record in environment.Variables.Records)
			RuntimeVariables.Add(new CMakeVariable(record.VariableName, record.Value));
		foreach (var record in environment.AdditionalParameters.Records)
			CacheVariables.Add(new CMakeVariable(record.VariableName, record.Value));
		path.AddRange(environment.AdditionalPaths);
	}
}
