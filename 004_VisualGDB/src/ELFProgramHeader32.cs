/*
 * Maps one 32-byte program header entry of a 32-bit ELF file by sequential marshalling. It exposes
 * the entry through the width-neutral interface, widening the offset, address and size fields to
 * ulong. Their setters cast back to uint.
 */
using System.Runtime.InteropServices;

/// <summary>
/// The program header of a 32-bit ELF file, fields in file order (the flags come after the sizes).
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public class ELFProgramHeader32 : IELFProgramHeader
{
	public uint p_type;
	public uint p_offset;
	public uint p_vaddr;
	public uint p_paddr;
	public uint p_filesz;
	public uint p_memsz;
	/// <summary>
	/// In the 32-bit layout p_flags sits at offset 24, after p_memsz; moving it would shift p_align
	/// out of place.
	/// </summary>
	public uint p_flags;
	public uint p_align;

	uint IELFProgramHeader.Type { get { return p_type; } set { p_type = value; } }
	uint IELFProgramHeader.Flags { get { return p_flags; } set { p_flags = value; } }
	ulong IELFProgramHeader.Offset { get { return p_offset; } set { p_offset = (uint)value; } }
	ulong IELFProgramHeader.VirtualAddress { get { return p_vaddr; } set { p_vaddr = (uint)value; } }
	ulong IELFProgramHeader.PhysicalAddress { get { return p_paddr; } set { p_paddr = (uint)value; } }
	ulong IELFProgramHeader.FileSize { get { return p_filesz; } set { p_filesz = (uint)value; } }
	ulong IELFProgramHeader.MemorySize { get { return p_memsz; } set { p_memsz = (uint)value; } }
	ulong IELFProgramHeader.Alignment { get { return p_align; } set { p_align = (uint)value; } }

	/// <summary>
	/// Every field is a value type, so the shallow clone is an independent copy.
	/// </summary>
	public IELFProgramHeader Duplicate()
	{
		return (ELFProgramHeader32)MemberwiseClone();
	}
}
