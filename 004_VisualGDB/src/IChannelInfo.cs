/// <summary>
/// A native SSH channel read as a stream.
/// </summary>
public interface IChannelInfo
{
}
