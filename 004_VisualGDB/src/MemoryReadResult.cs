/// <summary>
/// The bytes a memory read returned; null when none could be read.
/// </summary>
public class MemoryReadResult
{
	public readonly byte[] Buffer;

	public MemoryReadResult(byte[] buffer)
	{
		Buffer = buffer;
	}
}
