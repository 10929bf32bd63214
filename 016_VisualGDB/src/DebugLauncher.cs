/// <summary>
/// The launcher that DebugIntegration keeps a field of (never set: the IDE starts sessions
/// through the add-in); no file reads a member of it, so it declares none.
/// </summary>
internal class DebugLauncher
{
}
