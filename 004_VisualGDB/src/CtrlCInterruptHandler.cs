/// <summary>
/// Stops a running target by sending Ctrl+C to the gdbserver that runs it (when the gdbserver's
/// settings ask for it): the gdbserver stops the program and GDB reports the stop.
/// </summary>
public class CtrlCInterruptHandler : IInterruptHandler
{
    readonly CommandArgs2 _GdbServer;

    public CtrlCInterruptHandler(CommandArgs2 gdbServer)
    {
        _GdbServer = gdbServer;
    }

    /// <summary>
    /// False once the gdbserver has exited: there is nothing left to interrupt.
    /// </summary>
    public bool SendHeartbeat(CommandChannel channel, bool inCommandScope)
    {
        if (_GdbServer == null || !_GdbServer.IsRunning)
            return false;
        return _GdbServer.SendBreak();
    }
}
