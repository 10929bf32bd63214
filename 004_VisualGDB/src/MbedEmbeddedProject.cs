using BSPEngine;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;

/// <summary>
/// The project subsystem of an mbed project (MbedProjectSubsystemPlugin makes it): an embedded
/// project whose device is the mbed target of the configuration, with the FLASH and RAM that the
/// target's memory macros give (MbedProjectIDEInfo, which MbedProjectSubsystem.ApplyBuildInfo
/// fills from the code model), on the mbed OS checkout that the program builds with.
/// </summary>
internal class MbedEmbeddedProject : EmbeddedProjectBase2, IBuildTestRunner
{
	/// <summary>
	/// The BSP ID that the device of an mbed project carries (the project subsystem's name).
	/// </summary>
	public const string BSPID = "com.visualgdb.project.external.mbed";

	public MbedEmbeddedProject(ProjectContext4 context)
		: base(context)
	{
	}

	/// <summary>
	/// Null before the code model of the project gave the target's memories.
	/// </summary>
	public override LoadedBSP.ConfiguredMCU LoadConfiguredMcu(PathSegments project, object settings)
	{
		var info = project.IdeInfo?.ProjectSpecificInfo as MbedProjectIDEInfo;
		if (info == null)
			return null;

		var handle = project.GetSubsystem<MbedService>(true).OpenProject(project, false);
		var mcu = new MCU
		{
			ID = handle.TargetName,
			FLASHSize = info.FLASHSize,
			FLASHBase = info.FLASHBase,
			RAMSize = info.RAMSize,
			RAMBase = info.RAMBase,
			MemoryMap = info.OptionalMemoryMap,
			MCUDefinitionFile = GetMcuDefinitionPath(project),
		};
		return BspConfigurator.CreateConfiguredMcu(mcu, project.Toolchain?.ToolchainBinding, new PropertyDictionary(), handle.MbedOSDirectory, null, BSPID, null);
	}

	/// <summary>
	/// A test run of the project's greentea tests reads their report from the board's serial port
	/// (ProjectTestRunnerFactory); null for a test framework with another selection.
	/// </summary>
	public ISnapshotSource CreateTestRun(DebugLaunchContext context, VisualGDB.TestEngine.TestFrameworkDefinition.TestPlatform platform, System.Collections.Generic.IEnumerable<CallFrame> frames)
	{
		return ProjectTestRunnerFactory.Create(context, platform, frames);
	}
}
