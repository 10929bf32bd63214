using System.Runtime.InteropServices;

// Host stand-in: the IDE shell's debugger command group (its GUID is the shell's debug command
// set), whose ids the project tree maps to values beside StandardCommand. The ids of the group
// belong to the shell and no part names one that a tree node handles, so this host lists none:
// the tree's table for the group stays empty and its commands go to the shell.
[Guid("C9DD4A59-47FB-11D2-83E7-00C04F9902C1")]
public enum DebugCommandSet
{
}
