/// <summary>
/// Takes raw bytes of terminal input with channel arguments and returns a bool result.
/// </summary>
public interface ITerminalChannel
{
    bool SendTerminalInput(byte[] data, ChannelDataArgs args);
}
