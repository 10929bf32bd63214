/// <summary>
/// Receives the bytes that a terminal control sends to its session, with how they came about.
/// </summary>
public delegate void TerminalInputHandler(object sender, byte[] data, ChannelDataArgs args);
