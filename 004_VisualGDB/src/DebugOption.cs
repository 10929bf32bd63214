/// <summary>
/// Receives the data that the target program writes to one semihosting channel.
/// </summary>
internal interface DebugOption
{
	void WriteChannelData(int channel, byte[] data, int ofs, int length);
	void Flush();
}
