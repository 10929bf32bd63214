using System;
using System.Runtime.InteropServices;

/// <summary>
/// The section header of a 64-bit ELF file. Sequential layout keeps the public fields in
/// declaration order, so the field list below must not
/// be reordered if the record is marshalled as a block.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public class ELFSectionEntry64 : IELFSectionEntry
{
	uint IELFSectionEntry.SHName
	{
		get
		{
			return this.sh_name;
		}
		set
		{
			this.sh_name = value;
		}
	}

	uint IELFSectionEntry.SHType
	{
		get
		{
			return this.sh_type;
		}
		set
		{
			this.sh_type = value;
		}
	}

	ulong IELFSectionEntry.SHFlags
	{
		get
		{
			return this.sh_flags;
		}
		set
		{
			this.sh_flags = value;
		}
	}

	ulong IELFSectionEntry.SHAddr
	{
		get
		{
			return this.sh_addr;
		}
		set
		{
			this.sh_addr = value;
		}
	}

	ulong IELFSectionEntry.SHOffset
	{
		get
		{
			return this.sh_offset;
		}
		set
		{
			this.sh_offset = value;
		}
	}

	ulong IELFSectionEntry.SHSize
	{
		get
		{
			return this.sh_size;
		}
		set
		{
			this.sh_size = value;
		}
	}

	uint IELFSectionEntry.SHLink
	{
		get
		{
			return this.sh_link;
		}
		set
		{
			this.sh_link = value;
		}
	}

	uint IELFSectionEntry.SHInfo
	{
		get
		{
			return this.sh_info;
		}
		set
		{
			this.sh_info = value;
		}
	}

	ulong IELFSectionEntry.SHAddrAlign
	{
		get
		{
			return this.sh_addralign;
		}
		set
		{
			this.sh_addralign = value;
		}
	}

	ulong IELFSectionEntry.SHEntSize
	{
		get
		{
			return this.sh_entsize;
		}
		set
		{
			this.sh_entsize = value;
		}
	}

	public bool IsAllocated
	{
		get
		{
			// Tests SHF_ALLOC, bit 1 of sh_flags (value 2); e.g. flags 0x3 is allocated, 0x1 is not.
			return (this.sh_flags & 2uL) > 0uL;
		}
	}

	public bool HasContents
	{
		get
		{
			// Every type except 8 (SHT_NOBITS) has contents in the file, including zero.
			return this.sh_type != 8u;
		}
	}

	/// <summary>
	/// MemberwiseClone is a shallow copy; every field is a value type, so the copy shares nothing
	/// with the source.
	/// </summary>
	public IELFSectionEntry Clone()
	{
		return (ELFSectionEntry64)base.MemberwiseClone();
	}

	public uint sh_name;

	public uint sh_type;

	public ulong sh_flags;

	public ulong sh_addr;

	public ulong sh_offset;

	public ulong sh_size;

	public uint sh_link;

	public uint sh_info;

	public ulong sh_addralign;

	public ulong sh_entsize;
}
