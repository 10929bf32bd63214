/// <summary>
/// Reads and writes the target's memory directly (through a probe), without stopping it.
/// </summary>
public interface ILegacyMemoryAccessor
{
	byte[] ReadMemory3(ulong address, int size, bool forced = false);
	void WriteMemory(ulong address, byte[] data);
	void WriteMemoryCount(ulong address, byte[] data, int count);
}
