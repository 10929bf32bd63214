/// <summary>
/// Stops a running target so that GDB accepts commands again.
/// </summary>
public interface IInterruptHandler
{
    /// <summary>
    /// inCommandScope is set while a command scope is open on the session.
    /// </summary>
    bool SendHeartbeat(CommandChannel channel, bool inCommandScope);
}
