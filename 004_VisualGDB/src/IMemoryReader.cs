/// <summary>
/// Reads a block of the given size at a 64-bit address, returning a CodeRange.
/// </summary>
public interface IMemoryReader
{
	CodeRange ReadMemory(ulong address, int size);
}
