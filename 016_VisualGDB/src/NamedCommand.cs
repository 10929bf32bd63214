using System.Runtime.InteropServices;

/// <summary>
/// Ids of the package's Android debug commands that act on the startup project (debug the app from
/// its start, debug it without asking for source paths, debug the app already deployed). They
/// belong to the package's command set (the GUID of CommandGroup) and are numbered after
/// ContextCommandId's ids, as no command table fixes them.
/// </summary>
[Guid("80dd8556-638e-46f5-b764-9151c66e0b27")]
public enum NamedCommand
{
	DebugAndroidAppStartup = 5416,
	DoNotQuerySourcePaths = 5417,
	DebugDeployedApp = 5418,
}
