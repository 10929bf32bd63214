using System.Runtime.InteropServices;

/// <summary>
/// The IDE's debug command group (guidVSDebugCommand), whose commands the project tree maps to
/// enum values as it does the standard commands (ProjectHierarchy's command tables). No tree node
/// handles a command of this group, so it names none: the tree's queries for them get no value and
/// the IDE keeps handling them.
/// </summary>
[Guid("C9DD4A59-47FB-11D2-83E7-00C04F9902C1")]
public enum DebugCommandSet
{
}
