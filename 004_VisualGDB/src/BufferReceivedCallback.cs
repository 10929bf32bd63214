/// <summary>
/// Delegate receiving a byte slice (buffer, offset, count) along with a separate total length.
/// </summary>
public delegate void BufferReceivedCallback(object sender, byte[] buffer, int offset, int count, int totalLength);
