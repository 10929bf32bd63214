using System;

/// <summary>
/// ELF section flags (SHF_WRITE, SHF_ALLOC).
/// </summary>
[Flags]
public enum SectionFlags
{
	Write = 1,
	Alloc = 2,
}
