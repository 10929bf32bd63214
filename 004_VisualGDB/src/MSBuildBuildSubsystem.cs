using BSPEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.MSBuild;
using VisualGDBProjectHelpers;

/// <summary>
/// The build subsystem of a project that MSBuild builds (MSBuildBuildSubsystemPlugin): MSBuild
/// builds and cleans the project file (MSBuildSubsystem2), and the settings of each configuration
/// are the project file's (MSBuildSubsystem).
/// </summary>
internal class MSBuildBuildSubsystem : BuildSubsystemBase
{
	readonly MSBuildSubsystemSettings _Settings;

	public MSBuildBuildSubsystem(MSBuildSubsystemSettings settings)
	{
		_Settings = settings;
	}

	/// <summary>
	/// The toolchain is a property of each configuration in the project file ($(ToolchainID)), so
	/// the settings name none.
	/// </summary>
	public ToolchainKey ToolchainKey => default(ToolchainKey);

	/// <summary>
	/// MSBuild decides where the program goes; the IDE hands its path over as the target path.
	/// </summary>
	public string GetBuildOutputPath(ISubsystem subsystem, BuildEnvironment environment, SourceDirMapping mapping, IDELevelProjectInfoForBuilding ideInfo) => ideInfo?.TargetPath;

	public void ResolveDebugTarget(BuildEnvironment environment, SourceDirMapping mapping, IDELevelProjectInfoForBuilding ideInfo, ref string outputPath, out bool retry)
	{
		retry = false;
	}

	public bool SupportsBuild => true;

	public IBuildSubsystemSupport CreateBuildSteps(PathSegments context) => new MSBuildSubsystem2(context, _Settings);

	/// <summary>
	/// The configuration's settings in the project file, with the pending changes of the property
	/// pages (settings, when they are MSBuild settings).
	/// </summary>
	public BuildSettingsProvider CreateRunner(PathSegments context, ITemplateProvider projectSubsystem, object settings) => new MSBuildSubsystem(context, new ToolchainSettingsStore(), _Settings, settings as MSBuildSettings);

	/// <summary>
	/// MSBuild's output paths are relative to the project directory.
	/// </summary>
	public void RegisterBuildDirectories(BuildDirectoryRegistry registry)
	{
		registry.Add("$(ProjectDir)", false);
	}

	public void AddBuildSteps(BuildStepInfo steps, PathSegments project) { }

	/// <summary>
	/// The IDE's own property pages edit an MSBuild project's settings, so none is added.
	/// </summary>
	public void Process(PropertyPageList pages)
	{
	}

	public void Dispose()
	{
	}
}
