/// <summary>
/// Stops a running target through GDB itself: GDB gets Ctrl+C (SIGINT), stops the program and
/// reports the stop. Used when neither a gdbserver nor the transport can interrupt the target.
/// </summary>
public class GdbInterruptHandler : IInterruptHandler
{
    readonly ResponseSession _Session;

    public GdbInterruptHandler(ResponseSession session)
    {
        _Session = session;
    }

    /// <summary>
    /// False once GDB has exited: there is nothing left to interrupt.
    /// </summary>
    public bool SendHeartbeat(CommandChannel channel, bool inCommandScope)
    {
        if (_Session.GdbExited || channel == null)
            return false;
        return channel.Interrupt();
    }
}
