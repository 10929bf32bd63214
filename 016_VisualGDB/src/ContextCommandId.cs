using System.Runtime.InteropServices;

/// <summary>
/// Ids of the package's context-menu commands (project, file and editor menus, and the project
/// tree's menus of MenuCatalog). They belong to the package's command set (the GUID of
/// CommandGroup) and are numbered after CommandGroup's ids, as no command table fixes them.
/// </summary>
[Guid("80dd8556-638e-46f5-b764-9151c66e0b27")]
public enum ContextCommandId
{
	ProjectProperties = 5398,
	ImportFolderRecursively = 5399,
	ConvertToMSBuild = 5400,
	OpenSerialTerminal = 5401,
	ShowIntelliSenseErrors = 5402,
	StepOverInterrupts = 5403,
	RestartEmbeddedDevice = 5404,
	AddLiveVariable = 5405,
	AddVisualWatch = 5406,
	// The project-tree context commands of the same command set; the three that PkgCmdId also
	// names keep its ids (cmdidGDBContextViewLog, cmdidContextLaunchWithoutDebugging,
	// cmdidDebugCrashDump), the others are numbered after them.
	ViewGdbLog = 5407,
	ProgramWithoutDebugging = 5408,
	DebugCrashDump = 5409,
	OpenBuildMachineConsole = 5410,
	OpenDeploymentMachineConsole = 5411,
	PinFolderForDragging = 5412,
	MatchSources = 5413,
	DetachFolder = 5414,
	/// <summary>
	/// Starts debugging from a project's node: the startup target of a CMake project, the program
	/// of an embedded one.
	/// </summary>
	StartDebugging = 5415,
}
