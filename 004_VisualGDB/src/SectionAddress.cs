/// <summary>
/// A section of the file with the address it is placed at.
/// </summary>
public class SectionAddress
{
	public readonly ElfBase.SectionInfo Section;
	public ulong Address;

	public SectionAddress(ElfBase.SectionInfo section)
	{
		Section = section;
		Address = section.Address;
	}

	/// <summary>
	/// How far the section was moved from the address the file gives it.
	/// </summary>
	public ulong Displacement => Address - Section.Entry.SHAddr;

	/// <summary>
	/// Whether the address, as the file gives it, lies in the section.
	/// </summary>
	public bool ContainsOriginal(ulong address) => Section.IsAllocated && address >= Section.Entry.SHAddr && address < Section.Entry.SHAddr + Section.Size;

	public override string ToString() => string.Format("{0} at 0x{1:x}", Section.Name, Address);
}
