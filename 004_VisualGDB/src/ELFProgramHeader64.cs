/*
 * Maps one 56-byte program header entry of a 64-bit ELF file by sequential marshalling. It exposes
 * the entry through the same interface as the 32-bit entry, with every field passed through at
 * full width.
 */
using System.Runtime.InteropServices;

/// <summary>
/// The program header of a 64-bit ELF file, fields in file order (the flags come right after the
/// type).
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public class ELFProgramHeader64 : IELFProgramHeader
{
	public uint p_type;
	/// <summary>
	/// Placing p_flags at offset 4 fills the gap before the 8-byte fields, so p_offset starts
	/// aligned at offset 8.
	/// </summary>
	public uint p_flags;
	public ulong p_offset;
	public ulong p_vaddr;
	public ulong p_paddr;
	public ulong p_filesz;
	public ulong p_memsz;
	public ulong p_align;

	uint IELFProgramHeader.Type { get { return p_type; } set { p_type = value; } }
	uint IELFProgramHeader.Flags { get { return p_flags; } set { p_flags = value; } }
	ulong IELFProgramHeader.Offset { get { return p_offset; } set { p_offset = value; } }
	ulong IELFProgramHeader.VirtualAddress { get { return p_vaddr; } set { p_vaddr = value; } }
	ulong IELFProgramHeader.PhysicalAddress { get { return p_paddr; } set { p_paddr = value; } }
	ulong IELFProgramHeader.FileSize { get { return p_filesz; } set { p_filesz = value; } }
	ulong IELFProgramHeader.MemorySize { get { return p_memsz; } set { p_memsz = value; } }
	ulong IELFProgramHeader.Alignment { get { return p_align; } set { p_align = value; } }

	/// <summary>
	/// MemberwiseClone copies every field, and none is a reference, so changing the copy leaves the
	/// source unchanged.
	/// </summary>
	public IELFProgramHeader Duplicate()
	{
		return (ELFProgramHeader64)MemberwiseClone();
	}
}
