/*
 * Maps the 64-byte header of a 64-bit ELF file onto fields by sequential marshalling. It exposes
 * them through the same width-neutral properties as the 32-bit header. Here the entry address and
 * both table offsets are 8 bytes wide, so their properties pass values through unchanged in both
 * directions.
 */
using System.Runtime.InteropServices;

/// <summary>
/// The file header of a 64-bit ELF file, fields in file order.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public class ELFHeader64 : IFileHeader
{
	/// <summary>
	/// The inline 16-byte e_ident puts e_entry at offset 24, which is already 8-byte aligned, so
	/// the fields reach 64 bytes with no padding.
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
	public byte[] e_ident = new byte[16];
	public ushort e_type;
	public ushort e_machine;
	public uint e_version;
	public ulong e_entry;
	public ulong e_phoff;
	public ulong e_shoff;
	public uint e_flags;
	public ushort e_ehsize;
	public ushort e_phentsize;
	public ushort e_phnum;
	public ushort e_shentsize;
	public ushort e_shnum;
	public ushort e_shstrndx;

	public ushort ObjectType { get { return e_type; } set { e_type = value; } }
	public ushort Machine { get { return e_machine; } set { e_machine = value; } }
	public uint Version { get { return e_version; } set { e_version = value; } }
	public ulong EntryAddress { get { return e_entry; } set { e_entry = value; } }
	public ulong ProgramHeaderOffset { get { return e_phoff; } set { e_phoff = value; } }
	public ulong SectionHeaderOffset { get { return e_shoff; } set { e_shoff = value; } }
	public uint Flags { get { return e_flags; } set { e_flags = value; } }
	public ushort HeaderSize { get { return e_ehsize; } set { e_ehsize = value; } }
	public ushort ProgramHeaderEntrySize { get { return e_phentsize; } set { e_phentsize = value; } }
	public ushort ProgramHeaderCount { get { return e_phnum; } set { e_phnum = value; } }
	public ushort SectionHeaderEntrySize { get { return e_shentsize; } set { e_shentsize = value; } }
	public ushort SectionHeaderCount { get { return e_shnum; } set { e_shnum = value; } }
	public ushort SectionNameIndex { get { return e_shstrndx; } set { e_shstrndx = value; } }

	// EI_CLASS is 2 for 64-bit files; EI_DATA is 2 for big-endian ones.
	public bool Is64Bit => e_ident[4] == 2;
	/// <summary>
	/// Both flags read e_ident, whose first 16 bytes mean the same in either class. Any byte value
	/// other than 2, including 0, gives false.
	/// </summary>
	public bool IsBigEndian => e_ident[5] == 2;
}
