/// <summary>
/// Reads the entries of .debug_addr that DWARF 5 lists and forms refer to by index.
/// </summary>
public interface IDebugAddressReader
{
	ulong ReadAddress(ulong index, byte size);
}
