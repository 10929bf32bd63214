using System.Collections.Generic;
using CppProjectEngine.Reconstructed;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.UserProjectTemplate;

/// <summary>
/// The build subsystem of one project configuration (ProjectConfiguration.DebugSubsystem), made by
/// the project's BuildSubsystemBase for the project-level subsystem: the toolchain it builds with,
/// and the build flags that the property pages and the include-directory discovery edit.
/// </summary>
internal interface BuildSettingsProvider : IBuildSettingsProvider
{
	ManagedToolchain Toolchain { get; }

	/// <summary>
	/// False when the configuration builds without a managed toolchain; its compiler's include
	/// directories and macros are then not detected.
	/// </summary>
	bool SupportsManagedToolchain { get; }

	/// <summary>
	/// The include directories, forced includes and macros of the configuration's compiler, read
	/// through the project subsystem; null when the configuration has no toolchain.
	/// </summary>
	RawGCCSpecs ReadGccSpecs(ITemplateProvider templates);

	CompilerInfo GetCompilerInfo();

	BuildState GetDefaultBuildState();

	BuildSettingsTemplate CreateBuildSettings(BuildConfig config, TemplateOptions options);

	/// <summary>
	/// The flags the configuration builds with, for a new project or configuration made from it.
	/// </summary>
	ConfigurationExport GetToolFlagsInfo();

	/// <summary>
	/// Records values (such as discovered include directories) in the pending build settings,
	/// creating them when state is null.
	/// </summary>
	void AddBuildFlagValues(IEnumerable<string> values, ref object state);

	void AddBuildFlags(BuildFlagDefinition flag, string value, ref object state);
}
