/// <summary>
/// A native SSH channel that runs one remote command with its own streams.
/// </summary>
public interface IChannelCore
{
}
