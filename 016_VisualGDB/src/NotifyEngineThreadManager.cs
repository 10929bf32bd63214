/// <summary>
/// The debug engine's thread notifications as DebugIntegration.ThreadManager gives them (its field
/// is never set); no file reads a member of it, so it declares none.
/// </summary>
public class NotifyEngineThreadManager
{
}
