using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// Reads an ELF file (32 or 64 bits, either byte order): its header, section headers with their
/// names, and program headers.
/// </summary>
public class ElfBase : IDisposable
{
	const uint SHT_NOBITS = 8;
	const ulong SHF_WRITE = 1, SHF_ALLOC = 2;
	const uint PT_LOAD = 1;
	const ushort ET_REL = 1;

	/// <summary>
	/// Options for loading a file; Default reads it as it is.
	/// </summary>
	public class LoadCallback
	{
		public static readonly LoadCallback Default = new LoadCallback();
	}

	readonly Stream _Stream;
	readonly bool _OwnsStream;
	readonly BinaryReader _Reader;
	readonly List<SectionInfo> _Sections = new List<SectionInfo>();
	readonly List<SegmentInfo> _Segments = new List<SegmentInfo>();

	public readonly string Path;
	public bool Is64Bit { get; private set; }
	public bool IsBigEndian { get; private set; }
	public ushort ObjectType { get; private set; }
	public ushort Machine { get; private set; }
	public ulong EntryPoint { get; private set; }
	public bool IsValid { get; private set; }

	public IReadOnlyList<SectionInfo> Sections => _Sections;
	public IReadOnlyList<SegmentInfo> Segments => _Segments;

	public long FileEnd => _Stream.Length;

	public ElfBase(string path, LoadCallback loadCallback = null, ElfSection[] sections = null)
		: this(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), loadCallback, true, sections, path)
	{
	}

	/// <summary>
	/// A stream that does not hold an ELF file gives an object whose IsValid is false.
	/// sections gives some sections another address than the file's own.
	/// </summary>
	public ElfBase(Stream stream, LoadCallback loadCallback, bool ownsStream, ElfSection[] sections, string path)
	{
		_Stream = stream;
		_OwnsStream = ownsStream;
		_Reader = new BinaryReader(stream);
		Path = path;

		byte[] ident = ReadBytes(0, 16);
		if (ident.Length < 16 || !IsElfFile(ident))
			return;
		Is64Bit = ident[4] == 2;
		IsBigEndian = ident[5] == 2;

		_Stream.Position = 16;
		ObjectType = ReadUInt16();
		Machine = ReadUInt16();
		ReadUInt32();
		EntryPoint = ReadAddress();
		ulong programHeaderOffset = ReadAddress();
		ulong sectionHeaderOffset = ReadAddress();
		ReadUInt32();
		ReadUInt16();
		ushort programHeaderEntrySize = ReadUInt16();
		int programHeaderCount = ReadUInt16();
		ushort sectionHeaderEntrySize = ReadUInt16();
		int sectionHeaderCount = ReadUInt16();
		int sectionNameIndex = ReadUInt16();

		if (sectionHeaderOffset != 0)
		{
			var first = ReadSectionHeader(sectionHeaderOffset);
			// Counts that do not fit the header are kept in the first section header.
			if (sectionHeaderCount == 0)
				sectionHeaderCount = (int)first.Size;
			if (sectionNameIndex == 0xFFFF)
				sectionNameIndex = (int)first.Link;
			for (int i = 0; i < sectionHeaderCount; i++)
			{
				var section = i == 0 ? first : ReadSectionHeader(sectionHeaderOffset + (ulong)(i * sectionHeaderEntrySize));
				section.Index = i;
				section.IsRelative = ObjectType == ET_REL;
				_Sections.Add(section);
			}
		}

		for (int i = 0; i < programHeaderCount; i++)
			_Segments.Add(ReadProgramHeader(programHeaderOffset + (ulong)(i * programHeaderEntrySize)));

		if (sectionNameIndex > 0 && sectionNameIndex < _Sections.Count)
		{
			byte[] names = ReadSectionData(_Sections[sectionNameIndex]);
			foreach (var section in _Sections)
				section.Name = ReadString(names, (int)section.NameOffset);
		}

		foreach (var section in _Sections)
		{
			var overridden = sections?.FirstOrDefault(s => s.Name == section.Name);
			if (overridden?.Name != null)
				section.Address = overridden.Value.Address;
			section.LoadAddress = ComputeLoadAddress(section);
		}

		IsValid = true;
	}

	public static bool IsElfFile(byte[] header)
	{
		return header != null && header.Length >= 4 && header[0] == 0x7F && header[1] == (byte)'E' && header[2] == (byte)'L' && header[3] == (byte)'F';
	}

	public class SectionInfo
	{
		public int Index;
		public string Name;
		public uint NameOffset;
		public uint Type;
		public ulong Flags;
		public ulong Address;
		public ulong FileOffset;
		public ulong Size;
		public uint Link;
		public uint Info;
		public ulong Alignment;
		public ulong EntrySize;
		/// <summary>
		/// Where the section's initial contents are placed (the LMA); null for a section without
		/// contents in the file.
		/// </summary>
		public ulong? LoadAddress;
		/// <summary>
		/// The section belongs to an object file that is not linked yet.
		/// </summary>
		public bool IsRelative;

		public bool IsAllocated => (Flags & SHF_ALLOC) != 0;
		public bool IsWritable => (Flags & SHF_WRITE) != 0;
		public bool HasContents => Type != SHT_NOBITS;

		public override string ToString()
		{
			return string.Format("{0}: 0x{1:x} + 0x{2:x}", Name, Address, Size);
		}
	}

	public class SegmentInfo
	{
		public uint Type;
		public uint Flags;
		public ulong FileOffset;
		public ulong VirtualAddress;
		public ulong PhysicalAddress;
		public ulong FileSize;
		public ulong MemorySize;
		public ulong Alignment;
	}

	/// <summary>
	/// A section placed in a kind of memory, for memory reports.
	/// </summary>
	public class ImageSection
	{
		public enum SectionKind
		{
			Flash,
			Ram,
			Other2,
		}

		public readonly SectionInfo Section;
		public readonly SectionKind MemoryType;

		public ImageSection(SectionInfo section, SectionKind memoryType)
		{
			Section = section;
			MemoryType = memoryType;
		}

		public string Name => Section.Name;
		public ulong Address => Section.Address;
		public ulong? LoadAddress => Section.LoadAddress;
		public ulong BaseSize => Section.Size;
		public bool HasContents => Section.HasContents;

		/// <summary>
		/// Null for a section of an object file that is not linked yet: its address is relative.
		/// </summary>
		public ulong? AbsoluteAddress => Section.IsRelative ? (ulong?)null : Section.Address;

		public override string ToString()
		{
			return string.Format("{0} ({1})", Section, MemoryType);
		}
	}

	/// <summary>
	/// All allocated sections, placed by the main code, data and zero-data section names (and
	/// their ".name.*" parts); any other section is in RAM if it is written at run time or loaded
	/// elsewhere than it runs, and in FLASH otherwise.
	/// </summary>
	public List<ImageSection> GetExpandedSections(string codeSection, string dataSection, string zeroDataSection)
	{
		var result = new List<ImageSection>();
		foreach (var section in _Sections)
		{
			if (!section.IsAllocated)
				continue;
			ImageSection.SectionKind kind;
			if (MatchesSectionName(section.Name, codeSection))
				kind = ImageSection.SectionKind.Flash;
			else if (MatchesSectionName(section.Name, dataSection) || MatchesSectionName(section.Name, zeroDataSection))
				kind = ImageSection.SectionKind.Ram;
			else if (!section.HasContents || (section.IsWritable && section.LoadAddress != section.Address))
				kind = ImageSection.SectionKind.Ram;
			else
				kind = ImageSection.SectionKind.Flash;
			result.Add(new ImageSection(section, kind));
		}
		return result;
	}

	static bool MatchesSectionName(string name, string mainName)
	{
		return name != null && mainName != null && (name == mainName || name.StartsWith(mainName + "."));
	}

	public byte[] ReadSectionData(SectionInfo section)
	{
		if (!section.HasContents || section.Size == 0)
			return new byte[0];
		return ReadBytes((long)section.FileOffset, (int)section.Size);
	}

	public byte[] ReadBytes(long offset, int count)
	{
		_Stream.Position = offset;
		return _Reader.ReadBytes(count);
	}

	/// <summary>
	/// The section's contents are loaded from the segment whose file range holds them.
	/// </summary>
	ulong? ComputeLoadAddress(SectionInfo section)
	{
		if (!section.IsAllocated || !section.HasContents)
			return null;
		foreach (var segment in _Segments)
		{
			if (segment.Type != PT_LOAD)
				continue;
			if (section.FileOffset >= segment.FileOffset && section.FileOffset + section.Size <= segment.FileOffset + segment.FileSize
				&& section.Address >= segment.VirtualAddress && section.Address < segment.VirtualAddress + Math.Max(segment.MemorySize, 1))
				return segment.PhysicalAddress + (section.Address - segment.VirtualAddress);
		}
		return section.Address;
	}

	SectionInfo ReadSectionHeader(ulong offset)
	{
		_Stream.Position = (long)offset;
		var section = new SectionInfo { NameOffset = ReadUInt32(), Type = ReadUInt32() };
		section.Flags = ReadAddress();
		section.Address = ReadAddress();
		section.FileOffset = ReadAddress();
		section.Size = ReadAddress();
		section.Link = ReadUInt32();
		section.Info = ReadUInt32();
		section.Alignment = ReadAddress();
		section.EntrySize = ReadAddress();
		return section;
	}

	SegmentInfo ReadProgramHeader(ulong offset)
	{
		_Stream.Position = (long)offset;
		var segment = new SegmentInfo { Type = ReadUInt32() };
		// The 64-bit layout moves the flags next to the type.
		if (Is64Bit)
			segment.Flags = ReadUInt32();
		segment.FileOffset = ReadAddress();
		segment.VirtualAddress = ReadAddress();
		segment.PhysicalAddress = ReadAddress();
		segment.FileSize = ReadAddress();
		segment.MemorySize = ReadAddress();
		if (!Is64Bit)
			segment.Flags = ReadUInt32();
		segment.Alignment = ReadAddress();
		return segment;
	}

	static string ReadString(byte[] table, int offset)
	{
		if (offset < 0 || offset >= table.Length)
			return null;
		int end = offset;
		while (end < table.Length && table[end] != 0)
			end++;
		return Encoding.UTF8.GetString(table, offset, end - offset);
	}

	byte[] ReadOrdered(int count)
	{
		byte[] bytes = _Reader.ReadBytes(count);
		if (bytes.Length != count)
			throw new EndOfStreamException("Truncated ELF file" + (Path == null ? "" : ": " + Path));
		if (IsBigEndian == BitConverter.IsLittleEndian)
			Array.Reverse(bytes);
		return bytes;
	}

	ushort ReadUInt16() => BitConverter.ToUInt16(ReadOrdered(2), 0);
	uint ReadUInt32() => BitConverter.ToUInt32(ReadOrdered(4), 0);
	ulong ReadUInt64() => BitConverter.ToUInt64(ReadOrdered(8), 0);
	ulong ReadAddress() => Is64Bit ? ReadUInt64() : ReadUInt32();

	public void Dispose()
	{
		if (_OwnsStream)
			_Stream.Dispose();
	}
}
