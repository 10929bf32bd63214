using System.Runtime.InteropServices;

/// <summary>
/// A symbol table entry of a 32-bit ELF file, fields in file order (16 bytes).
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public class ELFSymbol32 : IELFSymbol
{
	public uint st_name;
	public uint st_value;
	public uint st_size;
	public byte st_info;
	public byte st_other;
	public ushort st_shndx;

	uint IELFSymbol.Name { get { return st_name; } set { st_name = value; } }
	byte IELFSymbol.Info { get { return st_info; } set { st_info = value; } }
	byte IELFSymbol.Other { get { return st_other; } set { st_other = value; } }
	ushort IELFSymbol.SectionIndex { get { return st_shndx; } set { st_shndx = value; } }
	ulong IELFSymbol.Value { get { return st_value; } set { st_value = (uint)value; } }
	ulong IELFSymbol.Size { get { return st_size; } set { st_size = (uint)value; } }
}
