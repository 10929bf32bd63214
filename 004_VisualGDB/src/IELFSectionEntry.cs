/// <summary>
/// A section header of an ELF file; 32-bit files store the wide fields in 4 bytes.
/// </summary>
[Subtypes(typeof(ELFSectionEntry32), typeof(ELFSectionEntry64))]
public interface IELFSectionEntry
{
	uint SHName { get; set; }
	uint SHType { get; set; }
	ulong SHFlags { get; set; }
	ulong SHAddr { get; set; }
	ulong SHOffset { get; set; }
	ulong SHSize { get; set; }
	uint SHLink { get; set; }
	uint SHInfo { get; set; }
	ulong SHAddrAlign { get; set; }
	ulong SHEntSize { get; set; }

	/// <summary>
	/// The section occupies memory while the program runs (SHF_ALLOC).
	/// </summary>
	bool IsAllocated { get; }

	/// <summary>
	/// The section has bytes in the file (any type but SHT_NOBITS).
	/// </summary>
	bool HasContents { get; }

	IELFSectionEntry Clone();
}
