/// <summary>
/// Reads the memory of the target (or an image of it) for the trace walkers.
/// </summary>
public abstract class MemoryReader
{
	/// <summary>
	/// Reads up to count bytes at address into buffer at offset and returns how many were read
	/// (fewer where readable memory ends).
	/// </summary>
	public abstract int ReadMemory(ulong address, byte[] buffer, int offset, int count);

	/// <summary>
	/// Whether all size bytes at address can be read.
	/// </summary>
	public virtual bool IsReadable(ulong address, int size)
	{
		return ReadMemory(address, new byte[size], 0, size) == size;
	}
}
