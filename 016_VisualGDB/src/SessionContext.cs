/// <summary>
/// The debugged program's context that a debug session reports once it is ready (for Android,
/// the device and process). Null while no program context exists, which disables the commands
/// that evaluate expressions in it (Add to Visual Watch).
/// </summary>
internal abstract class SessionContext
{
}
