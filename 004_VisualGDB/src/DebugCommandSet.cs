/// <summary>
/// Host stand-in: the debug commands of the IDE that the project tree hands to its nodes beside
/// StandardCommand (ProjectHierarchy keeps a table of them by the enum's GUID, as for the package's
/// own command groups); the nodes' handlers know them as quick debug, start with and without
/// debugging and attach (part 004's kept-out AdvancedProjectHelpers.CMake.cs names them
/// DebugCommandIDs). The IDE's GUID of the group and its ids are in no part, so the enum carries
/// neither and the table matches no shell command until they are known.
/// </summary>
public enum DebugCommandSet
{
	None,
	QuickDebug,
	StartDebugging,
	StartWithoutDebugging,
	Attach,
}
