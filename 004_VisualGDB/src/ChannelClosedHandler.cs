/// <summary>
/// Raised when a channel reaches EOF or is closed.
/// </summary>
public delegate void ChannelClosedHandler(object sender);
