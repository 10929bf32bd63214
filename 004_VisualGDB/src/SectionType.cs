/// <summary>
/// ELF section types for the sections that ElfFile adds: code and data occupy the file
/// (SHT_PROGBITS), zero-initialized data does not (SHT_NOBITS).
/// </summary>
public enum SectionType
{
	Text = 1,
	Data = 1,
	NoBits = 8,
}
