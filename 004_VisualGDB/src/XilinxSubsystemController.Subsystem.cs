using BSPEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx;
using VisualGDBProjectHelpers;

/// <summary>
/// The build subsystem part of XilinxSubsystemController: what VitisBuildSubsystem makes for a
/// Vitis project (its settings, build directory and build steps).
/// </summary>
internal partial class XilinxSubsystemController : BuildSubsystemBase
{
	readonly ProjectContext4 _Context;
	readonly ISubsystem _ProjectSubsystem;

	public XilinxSubsystemController(ProjectContext4 context, ISubsystem projectSubsystem)
	{
		_Context = context;
		_ProjectSubsystem = projectSubsystem;
	}

	/// <summary>
	/// The project's Vitis build settings (defaults when the settings name another build).
	/// </summary>
	public XilinxVitisBuildSubsystemSettings Settings => _Context.ProjectSettings.Build as XilinxVitisBuildSubsystemSettings ?? new XilinxVitisBuildSubsystemSettings();

	public XilinxVitisProjectSubsystemSettings ProjectSettings => _Context.ProjectSettings.Project as XilinxVitisProjectSubsystemSettings;

	/// <summary>
	/// The Vitis installation brings the toolchains that build the workspace (VitisToolchain finds
	/// them), so the settings name none.
	/// </summary>
	public ToolchainKey ToolchainKey => default(ToolchainKey);

	/// <summary>
	/// The startup app's ELF file, as the project's build info names it.
	/// </summary>
	public string GetBuildOutputPath(ISubsystem subsystem, BuildEnvironment environment, SourceDirMapping mapping, IDELevelProjectInfoForBuilding ideInfo) => ideInfo?.TargetPath;

	public void ResolveDebugTarget(BuildEnvironment environment, SourceDirMapping mapping, IDELevelProjectInfoForBuilding ideInfo, ref string outputPath, out bool retry)
	{
		retry = false;
	}

	public bool SupportsBuild => true;

	public IBuildSubsystemSupport CreateBuildSteps(PathSegments context) => new VitisProjectBuilder(context, this);

	/// <summary>
	/// The Vitis build settings are edited on the project's own pages, so there is no runner.
	/// </summary>
	public BuildSettingsProvider CreateRunner(PathSegments context, ITemplateProvider projectSubsystem, object settings) => null;

	/// <summary>
	/// VisualGDB keeps what it needs to build a Vitis project (the XSCT session's files, the
	/// parsed workspace, the record of built files) under VisualGDB/&lt;configuration&gt; in the
	/// project directory; the apps build into their own directories.
	/// </summary>
	public void RegisterBuildDirectories(BuildDirectoryRegistry registry)
	{
		registry.Add("$(ProjectDir)/VisualGDB/$(ConfigurationName)", false);
	}

	public void AddBuildSteps(BuildStepInfo steps, PathSegments project) { }

	public void Process(PropertyPageList pages)
	{
	}

	public void Dispose()
	{
	}
}
