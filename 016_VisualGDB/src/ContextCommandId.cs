using System.Runtime.InteropServices;

/// <summary>
/// Ids of the package's context-menu commands (project, file and editor menus). They belong to the
/// package's command set (the GUID of CommandGroup) and are numbered after CommandGroup's ids, as
/// no command table fixes them.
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
}
