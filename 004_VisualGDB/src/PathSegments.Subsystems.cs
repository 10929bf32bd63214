using System;

/// <summary>
/// The project's subsystems, made on first use from the settings of the active configuration by
/// the plug-ins that handle them: the project subsystem, the build subsystem on it, and the debug
/// subsystem on both. A kind whose settings are missing has no subsystem.
/// </summary>
internal partial class PathSegments
{
	ISubsystem _ProjectSubsystem;
	BuildSubsystemBase _BuildSubsystem;
	DebugSubsystemBase _DebugSubsystem;

	/// <summary>
	/// The plug-ins that handle the configuration's project, build and debug settings.
	/// </summary>
	protected IProjectSubsystem ProjectSubsystemPlugin => ConfigurationLocator.Locate<IProjectSubsystem>(Configuration.Project, false);

	protected IPathResolver2 BuildSubsystemPlugin => ConfigurationLocator.Locate<IPathResolver2>(Configuration.Build, false);

	protected DebugSettings DebugSubsystemPlugin => ConfigurationLocator.Locate<DebugSettings>(Configuration.Debug, false);

	protected ISubsystem ProjectSubsystem => _ProjectSubsystem ?? (_ProjectSubsystem = ProjectSubsystemPlugin?.CreateSubsystem(this, Flags));

	protected BuildSubsystemBase BuildSubsystemInstance => _BuildSubsystem ?? (_BuildSubsystem = BuildSubsystemPlugin?.Resolve(this, ProjectSubsystem));

	protected DebugSubsystemBase DebugSubsystemInstance => _DebugSubsystem ?? (_DebugSubsystem = DebugSubsystemPlugin?.CreateSubsystem(this, ProjectSubsystem, BuildSubsystemInstance));

	/// <summary>
	/// The directory that the debug subsystem writes the project's coverage reports to (for an
	/// embedded project, the code coverage's or else the trace's), with the build variables
	/// expanded; null when its kind of debugging writes none (the IDE's coverage viewer).
	/// </summary>
	public string GetCoverageOrTraceReportDirectory()
	{
		var debug = DebugSubsystemInstance;
		string directory = (debug as RemoteDebugSession)?.CoverageReportDirectory ?? (debug as EmbeddedDebugSubsystem)?.CoverageReportDirectory;
		return directory == null ? null : BuildEnv.ExpandVariables(directory);
	}

	/// <summary>
	/// The project's unit test framework as its project subsystem selects it with the saved
	/// settings (a configuration being edited selects it with its pending ones); null for none or a
	/// subsystem without test frameworks.
	/// </summary>
	public virtual TestFrameworkSettings TestFramework => (ProjectSubsystem as ITestFrameworkSource)?.CreateTestFramework(this, null, null);

	/// <summary>
	/// The device of an embedded project as its project subsystem configures it with the saved
	/// settings; null for a project that is not embedded.
	/// </summary>
	public BSPEngine.LoadedBSP.ConfiguredMCU ConfiguredMCU => (ProjectSubsystem as EmbeddedProject)?.LoadConfiguredMcu(this, null);

	/// <summary>
	/// The first of the project, build and debug subsystems that is a _Ty; the later ones are made
	/// only when the earlier ones are not. Without one, null, or an exception with throwIfMissing.
	/// </summary>
	public _Ty GetSubsystem<_Ty>(bool throwIfMissing) where _Ty : class
	{
		_Ty result = ProjectSubsystem as _Ty ?? BuildSubsystemInstance as _Ty ?? DebugSubsystemInstance as _Ty;
		if (result == null && throwIfMissing)
			throw new Exception("The project has no " + typeof(_Ty).Name + " subsystem");
		return result;
	}

	/// <summary>
	/// The first directory that the build subsystem registers for the category, with the project's
	/// variables expanded; null without a build subsystem, a registered directory, or a value for
	/// each of its variables.
	/// </summary>
	public string GetBuildDirectory(PathCategories category, IPathTranslator translator = null)
	{
		var build = BuildSubsystemInstance;
		if (build == null)
			return null;
		var registry = new BuildDirectoryRegistry(category, translator);
		build.RegisterBuildDirectories(registry);
		if (registry.Directories.Count == 0)
			return null;
		var directory = BuildEnv.ExpandVariables(registry.Directories[0]);
		return directory == null || directory.Contains("$(") ? null : directory;
	}

	/// <summary>
	/// The build directory: the first directory that the build subsystem registers for the Build
	/// category, expanded (see GetBuildDirectory); null when there is none.
	/// </summary>
	public string BuildDirectory => GetBuildDirectory(PathCategories.Build);

	public override void Dispose()
	{
		(_DebugSubsystem as IDisposable)?.Dispose();
		(_BuildSubsystem as IDisposable)?.Dispose();
		_ProjectSubsystem?.Dispose();
		base.Dispose();
	}
}
