/*
 * Maps one 40-byte section header of a 32-bit ELF file by sequential marshalling. It exposes the
 * header through the width-neutral section interface. Flags, address, offset, size, alignment and
 * entry size widen to ulong when read and are cast to uint when written.
 */
using System.Runtime.InteropServices;

/// <summary>
/// The section header of a 32-bit ELF file, fields in file order.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public class ELFSectionEntry32 : IELFSectionEntry
{
	public uint sh_name;
	public uint sh_type;
	public uint sh_flags;
	public uint sh_addr;
	public uint sh_offset;
	public uint sh_size;
	public uint sh_link;
	public uint sh_info;
	public uint sh_addralign;
	public uint sh_entsize;

	uint IELFSectionEntry.SHName { get { return sh_name; } set { sh_name = value; } }
	uint IELFSectionEntry.SHType { get { return sh_type; } set { sh_type = value; } }
	ulong IELFSectionEntry.SHFlags { get { return sh_flags; } set { sh_flags = (uint)value; } }
	ulong IELFSectionEntry.SHAddr { get { return sh_addr; } set { sh_addr = (uint)value; } }
	ulong IELFSectionEntry.SHOffset { get { return sh_offset; } set { sh_offset = (uint)value; } }
	ulong IELFSectionEntry.SHSize { get { return sh_size; } set { sh_size = (uint)value; } }
	uint IELFSectionEntry.SHLink { get { return sh_link; } set { sh_link = value; } }
	uint IELFSectionEntry.SHInfo { get { return sh_info; } set { sh_info = value; } }
	ulong IELFSectionEntry.SHAddrAlign { get { return sh_addralign; } set { sh_addralign = (uint)value; } }
	ulong IELFSectionEntry.SHEntSize { get { return sh_entsize; } set { sh_entsize = (uint)value; } }

	/// <summary>
	/// SHF_ALLOC is bit 1, so sh_flags 0x6 (alloc and exec) gives true and 0x1 gives false.
	/// </summary>
	public bool IsAllocated => (sh_flags & 2u) != 0;

	/// <summary>
	/// Type 8 is SHT_NOBITS. Such a section keeps its sh_size, which counts memory only; it has no
	/// bytes in the file.
	/// </summary>
	public bool HasContents => sh_type != 8u;

	/// <summary>
	/// A shallow copy is enough because no field holds a reference.
	/// </summary>
	public IELFSectionEntry Clone()
	{
		return (ELFSectionEntry32)MemberwiseClone();
	}
}
