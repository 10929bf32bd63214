using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using VisualGDB;
using VisualGDB.ExternalProjectSubsystems.Embedded.WICED;

/// <summary>
/// Stand-in at the boundary of the WICED SDK build plug-in (in no part): the build subsystem of a
/// WICED project (WicedProject finds it among its context's subsystems). It knows the project's
/// build settings and where the application builds in the SDK; made by WicedBuildSubsystemPlugin.
/// </summary>
internal class WicedBuildSubsystem : BuildSubsystemBase
{
	public readonly WICEDBuildSubsystemSettings Settings;
	readonly ProjectContext4 _Context;

	public WicedBuildSubsystem(WICEDBuildSubsystemSettings settings, ProjectContext4 context)
	{
		Settings = settings ?? new WICEDBuildSubsystemSettings();
		_Context = context;
	}

	/// <summary>
	/// The configurations of a new WICED project: one for the platform (the project offers a Debug
	/// and a Release build of each).
	/// </summary>
	public static List<VisualGDBConfiguration> CreateConfigurations(string platform)
	{
		return new List<VisualGDBConfiguration> { new VisualGDBConfiguration { Name = "Debug", PlatformName = platform } };
	}

	/// <summary>
	/// The application is the project's directory under the SDK's apps folder (its path with dots,
	/// "snip/scan" giving "snip.scan"), built for the platform of the active configuration.
	/// </summary>
	public WicedEnvironment GetEnvironment(ProjectContext4 context)
	{
		string sdk = Settings.SDKDirectory ?? throw new Exception("The WICED SDK directory is not set for the project");
		string projectDir = context.ProjectDirectory;
		string apps = Path.Combine(sdk, "apps");
		if (!projectDir.StartsWith(apps + Path.DirectorySeparatorChar, StringComparison.InvariantCultureIgnoreCase))
			throw new Exception(projectDir + " is not an application of the WICED SDK in " + sdk);

		string application = projectDir.Substring(apps.Length + 1).Replace(Path.DirectorySeparatorChar, '.').Replace('/', '.');
		string platform = context.IdeInfo?.ExplicitPlatformName;
		string makefile = Path.Combine(projectDir, Path.GetFileName(projectDir) + ".mk");
		return new WicedEnvironment(sdk, makefile, platform == null ? application : application + "-" + platform);
	}

	public BSPEngine.ToolchainKey ToolchainKey => Settings.ToolchainID;

	/// <summary>
	/// The ELF file that the code model names (the IDE's target path); the build subsystem knows no
	/// other.
	/// </summary>
	public string GetBuildOutputPath(ISubsystem subsystem, BuildEnvironment environment, VisualGDBProjectHelpers.SourceDirMapping mapping, VisualGDB.Backend.Subsystems.IDELevelProjectInfoForBuilding ideInfo) => ideInfo?.TargetPath;

	public void ResolveDebugTarget(BuildEnvironment environment, VisualGDBProjectHelpers.SourceDirMapping mapping, VisualGDB.Backend.Subsystems.IDELevelProjectInfoForBuilding ideInfo, ref string outputPath, out bool retry)
	{
		retry = false;
	}

	public bool SupportsBuild => true;

	public IBuildSubsystemSupport CreateBuildSteps(PathSegments context) => new MakeBuild(context, this);

	public BuildSettingsProvider CreateRunner(PathSegments context, ITemplateProvider projectSubsystem, object settings) => null;

	/// <summary>
	/// The context's build directory (where the code model's snapshot and the quick up-to-date
	/// check's record go) is its target's build directory in the SDK.
	/// </summary>
	public void RegisterBuildDirectories(BuildDirectoryRegistry registry)
	{
		registry.Add(GetEnvironment(_Context).BuildDirectory, false);
	}

	public void AddBuildSteps(BuildStepInfo steps, PathSegments project) { }

	public void Process(PropertyPageList pages)
	{
	}

	public void Dispose()
	{
	}

	/// <summary>
	/// The SDK's make builds the application's target; cleaning deletes the target's build
	/// directory; a rebuild cleans first. A build that succeeds records the project's files for the
	/// IDE's quick up-to-date check (WicedProject.IsUpToDate reads the record, which lies in the
	/// build directory that a clean deletes).
	/// </summary>
	class MakeBuild : ProjectBuildBase2
	{
		readonly PathSegments _Context;
		readonly WicedBuildSubsystem _Subsystem;

		public MakeBuild(PathSegments context, WicedBuildSubsystem subsystem)
		{
			_Context = context;
			_Subsystem = subsystem;
		}

		public override bool BuildProject(bool rebuild, EventWaitHandle cancelEvent)
		{
			if (rebuild && !CleanProject(cancelEvent))
				return false;
			var environment = _Subsystem.GetEnvironment(_Context);
			var command = environment.GetMakeCommand(Environment.ProcessorCount, _Subsystem.Settings.ExtraMakeArgs, null, false, false);
			if (!_Context.RunCommandAndWait(command, BuildMessages2.Normal, VisualGDBExtensibility.CommandFlags.None, true))
				return false;
			new WicedProject.QuickUpToDateChecker(_Context).RunCheck(environment);
			return true;
		}

		public override bool CleanProject(EventWaitHandle cancelEvent) => DeleteBuildDirectory(_Context, _Subsystem.GetEnvironment(_Context).BuildDirectory);
	}
}
