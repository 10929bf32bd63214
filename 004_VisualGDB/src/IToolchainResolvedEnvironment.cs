using VisualGDB.Backend.NewToolchainEngine;

/// <summary>
/// The pending build settings of a make configuration (MakeBuildProcess.CreateState), handed back
/// to MakeBuildSubsystem.CreateRunner: the toolchain chosen in the property pages and the flags
/// edited there or by the include-directory discovery. A value left null is not changed.
/// </summary>
internal interface IToolchainResolvedEnvironment
{
	ManagedToolchain Toolchain { get; set; }

	ToolFlagsExtendedLinkerGroups Flags { get; set; }
}
