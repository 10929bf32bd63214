using System.Runtime.InteropServices;

/// <summary>
/// Ids of the package's project context commands that act on the project's build and debug
/// (view the build log, run without debugging, debug a crash dump). They belong to the package's
/// command set (the GUID of CommandGroup) and are numbered after ContextCommandId's ids.
/// </summary>
[Guid("80dd8556-638e-46f5-b764-9151c66e0b27")]
public enum PkgCmdId
{
	cmdidGDBContextViewLog = 5407,
	cmdidContextLaunchWithoutDebugging = 5408,
	cmdidDebugCrashDump = 5409,
}
