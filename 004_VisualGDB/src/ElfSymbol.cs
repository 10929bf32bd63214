/// <summary>
/// A symbol read from an ELF symbol table. A default value (no name, address 0) stands for a
/// symbol that was not found.
/// </summary>
public struct ElfSymbol
{
	public string Name;
	public ulong Address;
	public ulong Size;
	public StepCode Type;
	public SymbolBinding Binding;
	/// <summary>
	/// The entry's position in the symbol table (relocations refer to symbols by it).
	/// </summary>
	public int Index;
	public ushort SectionIndex;

	public override string ToString()
	{
		return string.Format("{0} = 0x{1:x} [{2}]", Name, Address, Size);
	}
}
