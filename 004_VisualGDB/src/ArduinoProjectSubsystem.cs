using BSPEngine;
using MeldeTia.Tools;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;

/// <summary>
/// The project subsystem of an Arduino project (ArduinoProjectSubsystemPlugin makes it): an
/// embedded project whose device is the MCU of the selected board as the board's build
/// properties name it (build.mcu), with the FLASH and RAM sizes of its upload limits, on the
/// board's platform folder. The build properties come with the project's IDE-level info
/// (ArduinoProjectIDEInfo, which ArduinoProject fills from its code model).
/// </summary>
internal class ArduinoProjectSubsystem : EmbeddedProjectBase2
{
	/// <summary>
	/// The BSP ID that the device of an Arduino project carries (the project subsystem's name).
	/// </summary>
	public const string BSPID = "com.visualgdb.project.external.arduino";

	public ArduinoProjectSubsystem(ProjectContext4 context)
		: base(context)
	{
	}

	/// <summary>
	/// Null before the code model of the project gave the board's build properties.
	/// </summary>
	public override LoadedBSP.ConfiguredMCU LoadConfiguredMcu(PathSegments project, object settings)
	{
		var info = project.IdeInfo?.ProjectSpecificInfo as ArduinoProjectIDEInfo;
		if (info == null)
			return null;

		var variables = PropertyDictionary.ReadPropertyDictionary(info.ArduinoVariables);
		var mcu = new MCU
		{
			ID = variables.GetOrDefault("build.mcu") ?? variables.GetOrDefault("build.board"),
			FLASHSize = info.FLASHSize,
			RAMSize = info.RAMSize,
			MCUDefinitionFile = GetMcuDefinitionPath(project),
		};
		return BspConfigurator.CreateConfiguredMcu(mcu, project.Toolchain?.ToolchainBinding, new PropertyDictionary(), variables.GetOrDefault("runtime.platform.path"), null, BSPID, null);
	}
}
