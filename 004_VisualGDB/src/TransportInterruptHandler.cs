/// <summary>
/// Stops a running target through the transport that GDB's output comes over (the channel of a
/// GDB that runs on another machine): the channel interrupts the GDB at its end.
/// </summary>
public class TransportInterruptHandler : IInterruptHandler
{
    /// <summary>
    /// False when the transport has been detached: there is nothing to send the interrupt over.
    /// </summary>
    public bool SendHeartbeat(CommandChannel channel, bool inCommandScope)
    {
        if (channel == null || !channel.IsAttached)
            return false;
        return channel.Interrupt();
    }
}
