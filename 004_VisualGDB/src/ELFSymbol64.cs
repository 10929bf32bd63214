using System.Runtime.InteropServices;

/// <summary>
/// A symbol table entry of a 64-bit ELF file, fields in file order (24 bytes).
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public class ELFSymbol64 : IELFSymbol
{
	public uint st_name;
	public byte st_info;
	public byte st_other;
	public ushort st_shndx;
	public ulong st_value;
	public ulong st_size;

	uint IELFSymbol.Name { get { return st_name; } set { st_name = value; } }
	byte IELFSymbol.Info { get { return st_info; } set { st_info = value; } }
	byte IELFSymbol.Other { get { return st_other; } set { st_other = value; } }
	ushort IELFSymbol.SectionIndex { get { return st_shndx; } set { st_shndx = value; } }
	ulong IELFSymbol.Value { get { return st_value; } set { st_value = value; } }
	ulong IELFSymbol.Size { get { return st_size; } set { st_size = value; } }
}
