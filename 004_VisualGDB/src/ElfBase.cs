using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using MeldeTia.Tools;

/// <summary>
/// Reads an ELF file (32 or 64 bits, either byte order): its header, section headers with their
/// names, and program headers.
/// </summary>
public class ElfBase : IDisposable
{
	/// <summary>
	/// What the debug symbols of a built binary are named after: the binary's file name, under
	/// which /usr/lib/debug keeps its separate debug file.
	/// </summary>
	public class ArchInfo
	{
		public string BinaryName;
	}

	const uint SHT_SYMTAB = 2, SHT_RELA = 4, SHT_NOBITS = 8, SHT_REL = 9;
	const ulong SHF_WRITE = 1, SHF_ALLOC = 2, SHF_EXECINSTR = 4;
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
	readonly List<IELFProgramHeader> _Segments = new List<IELFProgramHeader>();

	public readonly string Path;
	public IFileHeader Header { get; private set; }
	public bool Is64Bit { get; private set; }
	public bool IsBigEndian { get; private set; }
	public ushort ObjectType => Header.ObjectType;
	public ushort Machine => Header.Machine;
	public ulong EntryPoint => Header.EntryAddress;
	public bool IsValid { get; private set; }

	public IReadOnlyList<SectionInfo> Sections => _Sections;
	public IReadOnlyList<IELFProgramHeader> Segments => _Segments;

	/// <summary>
	/// The section headers with their names, in file order.
	/// </summary>
	public IReadOnlyList<SectionInfo> QuerySectionInfo() => _Sections;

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

		var headerReader = GetReader(typeof(IFileHeader));
		Header = (IFileHeader)headerReader.ReadObject(ReadExactly(0, headerReader.Position), 0);
		int sectionHeaderCount = Header.SectionHeaderCount;
		int sectionNameIndex = Header.SectionNameIndex;

		if (Header.SectionHeaderOffset != 0)
		{
			var entryReader = GetReader(typeof(IELFSectionEntry));
			IELFSectionEntry ReadEntry(int i) => (IELFSectionEntry)entryReader.ReadObject(ReadExactly((long)Header.SectionHeaderOffset + i * Header.SectionHeaderEntrySize, entryReader.Position), 0);

			var first = ReadEntry(0);
			// Counts that do not fit the header are kept in the first section header.
			if (sectionHeaderCount == 0)
				sectionHeaderCount = (int)first.SHSize;
			if (sectionNameIndex == 0xFFFF)
				sectionNameIndex = (int)first.SHLink;
			for (int i = 0; i < sectionHeaderCount; i++)
				_Sections.Add(new SectionInfo(i == 0 ? first : ReadEntry(i), i, Header.ObjectType == ET_REL));
		}

		if (Header.ProgramHeaderOffset != 0)
		{
			var segmentReader = GetReader(typeof(IELFProgramHeader));
			for (int i = 0; i < Header.ProgramHeaderCount; i++)
				_Segments.Add((IELFProgramHeader)segmentReader.ReadObject(ReadExactly((long)Header.ProgramHeaderOffset + i * Header.ProgramHeaderEntrySize, segmentReader.Position), 0));
		}

		if (sectionNameIndex > 0 && sectionNameIndex < _Sections.Count)
		{
			byte[] names = ReadSectionData(_Sections[sectionNameIndex]);
			foreach (var section in _Sections)
				section.Name = ReadString(names, (int)section.Entry.SHName);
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
		/// <summary>
		/// The section header as stored in the file.
		/// </summary>
		public readonly IELFSectionEntry Entry;
		public readonly int Index;
		public string Name;
		/// <summary>
		/// The header's address, unless the caller gave the section another one.
		/// </summary>
		public ulong Address;
		/// <summary>
		/// Where the section's initial contents are placed (the LMA); null for a section without
		/// contents in the file.
		/// </summary>
		public ulong? LoadAddress;
		/// <summary>
		/// The section belongs to an object file that is not linked yet.
		/// </summary>
		public readonly bool IsRelative;

		public SectionInfo(IELFSectionEntry entry, int index, bool isRelative)
		{
			Entry = entry;
			Index = index;
			IsRelative = isRelative;
			Address = entry.SHAddr;
		}

		public uint Type => Entry.SHType;
		public ulong Flags => Entry.SHFlags;
		public ulong FileOffset => Entry.SHOffset;
		public ulong Size => Entry.SHSize;
		public uint Link => Entry.SHLink;
		public uint Info => Entry.SHInfo;
		public ulong Alignment => Entry.SHAddrAlign;
		public ulong EntrySize => Entry.SHEntSize;

		public bool IsAllocated => Entry.IsAllocated;
		public bool IsWritable => (Flags & SHF_WRITE) != 0;
		public bool IsExecutable => (Flags & SHF_EXECINSTR) != 0;
		public bool HasContents => Entry.HasContents;

		/// <summary>
		/// A copy of this section placed at another address.
		/// </summary>
		public SectionInfo WithAddress(ulong address)
		{
			var copy = (SectionInfo)MemberwiseClone();
			copy.Address = address;
			return copy;
		}

		public bool Contains(ulong address) => address >= Address && address < Address + Size;

		public override string ToString()
		{
			return string.Format("{0}: 0x{1:x} + 0x{2:x}", Name, Address, Size);
		}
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
		public ulong? AbsoluteAddress => Section.IsRelative ? null : Section.Address;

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

	public byte[] ReadSectionData(IELFSectionEntry entry)
	{
		if (!entry.HasContents || entry.SHSize == 0)
			return new byte[0];
		return ReadBytes((long)entry.SHOffset, (int)entry.SHSize);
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
			if (section.FileOffset >= segment.Offset && section.FileOffset + section.Size <= segment.Offset + segment.FileSize
				&& section.Address >= segment.VirtualAddress && section.Address < segment.VirtualAddress + Math.Max(segment.MemorySize, 1))
				return segment.PhysicalAddress + (section.Address - segment.VirtualAddress);
		}
		return section.Address;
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

	byte[] ReadExactly(long offset, int count)
	{
		byte[] bytes = ReadBytes(offset, count);
		if (bytes.Length != count)
			throw new EndOfStreamException("Truncated ELF file" + (Path == null ? "" : ": " + Path));
		return bytes;
	}

	/// <summary>
	/// A reader for the 32-bit or 64-bit layout of an ELF structure, by this file's class and byte
	/// order. structureType is an interface that names its layouts with SubtypesAttribute, or a
	/// layout class itself.
	/// </summary>
	internal IPayloadReader GetReader(Type structureType)
	{
		var subtypes = (SubtypesAttribute)Attribute.GetCustomAttribute(structureType, typeof(SubtypesAttribute));
		return GetReader(subtypes?.Select(Is64Bit) ?? structureType, IsBigEndian);
	}

	/// <summary>
	/// Reads a class with sequential layout field by field, in declaration order; a byte array
	/// field takes the length given by its MarshalAs attribute.
	/// </summary>
	internal static IPayloadReader GetReader(Type layoutType, bool bigEndian)
	{
		if (!bigEndian)
		{
			var fixedReader = ElfReaderFactory.GetReader(layoutType);
			if (fixedReader != null)
				return fixedReader;
		}
		return new LayoutReader(layoutType, bigEndian);
	}

	class LayoutReader : IPayloadReader
	{
		readonly Type _Type;
		readonly FieldInfo[] _Fields;
		readonly bool _BigEndian;

		public LayoutReader(Type type, bool bigEndian)
		{
			_Type = type;
			_BigEndian = bigEndian;
			_Fields = GetLayoutFields(type);
			Position = Marshal.SizeOf(type);
		}

		public int Position { get; }

		public object ReadObject(byte[] data, int pointer)
		{
			object result = Activator.CreateInstance(_Type);
			foreach (var field in _Fields)
			{
				Type t = field.FieldType;
				object value;
				if (t == typeof(byte[]))
				{
					int length = field.GetCustomAttribute<MarshalAsAttribute>().SizeConst;
					var bytes = new byte[length];
					Array.Copy(data, pointer, bytes, 0, length);
					value = bytes;
					pointer += length;
				}
				else
				{
					int size = Marshal.SizeOf(t);
					var bytes = new byte[size];
					Array.Copy(data, pointer, bytes, 0, size);
					if (_BigEndian == BitConverter.IsLittleEndian)
						Array.Reverse(bytes);
					if (t == typeof(byte))
						value = bytes[0];
					else if (t == typeof(ushort))
						value = BitConverter.ToUInt16(bytes, 0);
					else if (t == typeof(uint))
						value = BitConverter.ToUInt32(bytes, 0);
					else if (t == typeof(ulong))
						value = BitConverter.ToUInt64(bytes, 0);
					else
						throw new NotSupportedException("Unsupported ELF field type: " + t);
					pointer += size;
				}
				field.SetValue(result, value);
			}
			return result;
		}
	}

	static FieldInfo[] GetLayoutFields(Type type)
	{
		return type.GetFields(BindingFlags.Public | BindingFlags.Instance).OrderBy(f => f.MetadataToken).ToArray();
	}

	/// <summary>
	/// Lays out ELF structures back to back, little-endian, in the form they are stored in.
	/// </summary>
	public static byte[] ToBytes(IEnumerable<object> items)
	{
		var result = new List<byte>();
		foreach (var item in items)
			result.AddRange(StructSerializer.ToBytes(item));
		return result.ToArray();
	}

	/// <summary>
	/// Thumb code addresses carry 1 in bit 0; the instruction itself starts at the even address.
	/// </summary>
	public static ulong ClearThumbBit(ulong address) => address & ~1UL;

	/// <summary>
	/// Reads the entries of a symbol table. Index is the entry's position in the table, also for
	/// symbols that options leave out.
	/// </summary>
	public static List<ElfSymbol> ReadSymbols(byte[] symbolTable, byte[] stringTable, IFileHeader header, ResolverOptions options)
	{
		List<ElfSymbol> result = new List<ElfSymbol>();
		if (symbolTable == null || stringTable == null)
			return result;
		// Machine value 40 is the ELF code for ARM.
		bool isArm = header.Machine == 40;
		IPayloadReader entryReader = GetReader(header.Is64Bit ? typeof(ELFSymbol64) : typeof(ELFSymbol32), header.IsBigEndian);
		int entrySize = entryReader.Position;
		// Any trailing bytes shorter than a whole entry are ignored.
		int count = symbolTable.Length / entrySize;
		result.Capacity = count;
		for (int index = 0; index < count; index++)
		{
			IELFSymbol entry = (IELFSymbol)entryReader.ReadObject(symbolTable, index * entrySize);
			// With SkipZeroAddresses set, symbols at address zero are dropped.
			if ((entry.Value != 0UL || !options.SkipZeroAddresses))
			{
				string name = null;
				// A name offset of zero, or one past the string table, leaves the name null.
				if ((0 != entry.Name) && (((long)((ulong)entry.Name)) < stringTable.Length))
				{
					int end = 0;
					end = ((int)entry.Name);
					// A name with no terminating zero runs to the end of the table.
					for (; end < stringTable.Length; end++)
						if ((0 == stringTable[end]))
							break;
					name = System.Text.Encoding.ASCII.GetString(stringTable, ((int)entry.Name), ((end - ((int)entry.Name))));
				}
				// Unnamed symbols are kept only when IncludeUnnamed is set.
				if ((!string.IsNullOrEmpty(name) || options.IncludeUnnamed))
				{
					// Names starting with '$' are dropped unless IncludeMappingSymbols is set. Null
					// names pass this test, so name[0] is never read on null.
					if ((null == name || options.IncludeMappingSymbols || name[0] != '$'))
					{
						// The low four bits of the info byte hold the symbol type and the high
						// four bits the binding, as in the ELF symbol table layout.
						StepCode type = ((StepCode)(entry.Info & 15));
						ulong value = entry.Value;
						// On ARM with ClearThumbBit set, every address except those of data
						// objects (type ValueOne) goes through ClearThumbBit.
						if ((isArm && options.ClearThumbBit && type != StepCode.ValueOne))
							value = ClearThumbBit(value);
						result.Add(new ElfSymbol { Address = value, Name = name, Size = entry.Size, Type = type, Binding = ((SymbolBinding)(((entry.Info >> 4) & 15))), Index = index, SectionIndex = entry.SectionIndex });
					}
				}
			}
		}
		// Derives symbols from marker triples. For example, foo_start = 0x1000 and foo_end =
		// 0x1400 add a symbol "foo" at 0x1000 with size 0x400.
		if (options.DeriveFromMarkers)
		{
			Dictionary<string, SymbolRange> ranges = new Dictionary<string, SymbolRange>();
			HashSet<ulong> sizedAddresses = new HashSet<ulong>();
			// Only unsized symbols count as markers. The suffix lengths 6, 4 and 5 strip "_start",
			// "_end" and "_size". If a marker name repeats, the last one seen wins.
			foreach (ElfSymbol symbol in result)
				if (null != symbol.Name)
					if (0UL != symbol.Size)
						sizedAddresses.Add(symbol.Address);
					else if (symbol.Name.EndsWith("_start"))
						DataExtensions.GetOrInsertNew(ranges, symbol.Name.Substring(0, (symbol.Name.Length - 6))).Start = symbol.Address;
					else if (symbol.Name.EndsWith("_end"))
						(DataExtensions.GetOrInsertNew(ranges, symbol.Name.Substring(0, (symbol.Name.Length - 4)))).End = symbol.Address;
					else if (symbol.Name.EndsWith("_size"))
						(DataExtensions.GetOrInsertNew(ranges, symbol.Name.Substring(0, (symbol.Name.Length - 5)))).Size = symbol.Address;
			// A range needs a start plus either an end or a size. It is skipped when a symbol with
			// a nonzero size already sits at that start address, so no duplicate is added.
			foreach (var pair in ranges)
				if (pair.Value.Start.HasValue)
					if (pair.Value.End.HasValue || pair.Value.Size.HasValue)
						if (!sizedAddresses.Contains(pair.Value.Start.Value))
						{
							ulong size;
							// When both an end and a size are present, the end takes precedence.
							if (pair.Value.End.HasValue)
								size = (pair.Value.End.Value - pair.Value.Start.Value);
							else
								size = (pair.Value.Size.Value);
							result.Add(new ElfSymbol { Name = pair.Key, Address = pair.Value.Start.Value, Size = size, Type = StepCode.ValueOne });
						}
		}
		return result;
	}

	private class SymbolRange
	{
		public Nullable<ulong> Start;
		public Nullable<ulong> End;
		public Nullable<ulong> Size;
	}

	/// <summary>
	/// The entries of a relocation section: SHT_REL (9) entries hold an address and an info word,
	/// SHT_RELA (4) entries add an explicit addend.
	/// </summary>
	public class RelocationTable
	{
		readonly bool _Is64Bit;
		readonly byte[] _Data;

		public readonly bool HasAddends;

		public RelocationTable(bool is64Bit, uint sectionType, byte[] data)
		{
			_Is64Bit = is64Bit;
			_Data = data ?? new byte[0];
			HasAddends = sectionType == SHT_RELA;
		}

		int EntrySize => (_Is64Bit ? 16 : 8) + (HasAddends ? (_Is64Bit ? 8 : 4) : 0);

		public int Count => _Data.Length / EntrySize;

		/// <summary>
		/// Offset gets the entry's addend when withAddend is set and the table has addends.
		/// </summary>
		public AddressReference GetEntry(int index, bool withAddend)
		{
			int at = index * EntrySize;
			var result = new AddressReference();
			if (_Is64Bit)
			{
				result.Address = BitConverter.ToUInt64(_Data, at);
				ulong info = BitConverter.ToUInt64(_Data, at + 8);
				result.Index = (int)(info >> 32);
				result.TypeCode = (int)(uint)info;
				if (withAddend && HasAddends)
					result.Offset = BitConverter.ToUInt64(_Data, at + 16);
			}
			else
			{
				result.Address = BitConverter.ToUInt32(_Data, at);
				uint info = BitConverter.ToUInt32(_Data, at + 4);
				result.Index = (int)(info >> 8);
				result.TypeCode = (int)(info & 0xff);
				if (withAddend && HasAddends)
					result.Offset = (ulong)(long)BitConverter.ToInt32(_Data, at + 8);
			}
			return result;
		}

		public AddressReference[] LoadRelocationsWithoutAddend()
		{
			var result = new AddressReference[Count];
			for (int i = 0; i < result.Length; i++)
				result[i] = GetEntry(i, false);
			return result;
		}
	}

	/// <summary>
	/// The relocations that apply to a section: those of the SHT_REL or SHT_RELA section whose
	/// info field names it. A section without relocations gets an empty table.
	/// </summary>
	public RelocationTable GetRelocationTable(SectionInfo section)
	{
		return GetRelocationSection(section.Index) ?? new RelocationTable(Is64Bit, SHT_REL, null);
	}

	/// <summary>
	/// The SHT_REL or SHT_RELA section whose info field names the section with the given index;
	/// null if the section has no relocations.
	/// </summary>
	public RelocationTable GetRelocationSection(int sectionIndex)
	{
		var relocations = _Sections.FirstOrDefault(s => (s.Type == SHT_REL || s.Type == SHT_RELA) && s.Info == sectionIndex);
		if (relocations == null)
			return null;
		return new RelocationTable(Is64Bit, relocations.Type, ReadSectionData(relocations));
	}

	/// <summary>
	/// The contents of a section, as a stream.
	/// </summary>
	public Stream OpenSection(SectionInfo section)
	{
		return new MemoryStream(ReadSectionData(section), false);
	}

	/// <summary>
	/// Copies what the file places in memory from address on (the initial contents of allocated
	/// sections, by the address they are loaded at), across adjacent sections, into buffer. Returns
	/// the number of bytes copied; missingBytes gets the number of bytes after them, up to the next
	/// such section or to the end of the request, that the file does not hold.
	/// </summary>
	public int ReadContents(ulong address, byte[] buffer, int offset, int count, out ulong missingBytes)
	{
		var loaded = _Sections.Where(s => s.IsAllocated && s.HasContents && s.Size > 0).OrderBy(s => s.LoadAddress ?? s.Address).ToArray();
		int done = 0;
		for (;;)
		{
			ulong at = address + (ulong)done;
			var section = loaded.FirstOrDefault(s => at >= (s.LoadAddress ?? s.Address) && at < (s.LoadAddress ?? s.Address) + s.Size);
			if (section == null || done >= count)
				break;
			ulong start = at - (section.LoadAddress ?? section.Address);
			int chunk = (int)Math.Min(section.Size - start, (ulong)(count - done));
			byte[] data = ReadBytes((long)(section.FileOffset + start), chunk);
			data.CopyTo(buffer, offset + done);
			done += data.Length;
			if (data.Length < chunk)
				break;
		}

		ulong end = address + (ulong)done, remaining = (ulong)(count - done);
		var next = loaded.Select(s => s.LoadAddress ?? s.Address).Where(a => a > end).DefaultIfEmpty(ulong.MaxValue).Min();
		missingBytes = Math.Min(remaining, next - end);
		return done;
	}

	/// <summary>
	/// The symbols of the .symtab section. A file without one gives null, or an exception when
	/// required is set.
	/// </summary>
	public ElfSymbol[] LoadSymbols(ResolverOptions options, bool required)
	{
		var symbolTable = _Sections.FirstOrDefault(s => s.Type == SHT_SYMTAB);
		if (symbolTable == null || symbolTable.Link >= _Sections.Count)
		{
			if (required)
				throw new Exception("Missing symbol table in " + (Path ?? "the ELF file"));
			return null;
		}
		return ReadSymbols(ReadSectionData(symbolTable), ReadSectionData(_Sections[(int)symbolTable.Link]), Header, options).ToArray();
	}

	/// <summary>
	/// When the caller placed some sections at other addresses than the file gives them, moves the
	/// symbols of those sections by the same distance and returns the address of every section;
	/// null when all sections are where the file puts them.
	/// </summary>
	public ulong[] ApplySectionAddresses(ElfSymbol[] symbols)
	{
		if (_Sections.All(s => s.Address == s.Entry.SHAddr))
			return null;
		for (int i = 0; i < (symbols?.Length ?? 0); i++)
		{
			int index = symbols[i].SectionIndex;
			if (index > 0 && index < _Sections.Count)
				symbols[i].Address += _Sections[index].Address - _Sections[index].Entry.SHAddr;
		}
		return _Sections.Select(s => s.Address).ToArray();
	}

	/// <summary>
	/// The contents of a section, read with the number forms of the DWARF sections.
	/// </summary>
	public class ElfSectionStream : MemoryStream
	{
		public ElfSectionStream(byte[] data)
			: base(data, 0, data.Length, false, true)
		{
		}

		public bool IsAtEnd => Position >= Length;

		/// <summary>
		/// All bytes of the section.
		/// </summary>
		public byte[] GetData() => GetBuffer();

		/// <summary>
		/// An unsigned LEB128 number: 7 bits per byte, lowest first, bit 7 set on all but the last.
		/// </summary>
		public uint ReadULEB128()
		{
			uint result = 0;
			for (int shift = 0; ; shift += 7)
			{
				int b = ReadByte();
				if (b < 0)
					throw new EndOfStreamException("Truncated LEB128 number");
				if (shift < 32)
					result |= (uint)(b & 0x7F) << shift;
				if ((b & 0x80) == 0)
					return result;
			}
		}

		/// <summary>
		/// A signed LEB128 number: as ReadULEB128, sign-extended from bit 6 of the last byte.
		/// </summary>
		public long ReadSLEB128()
		{
			long result = 0;
			int shift = 0;
			int b;
			do
			{
				b = ReadByte();
				if (b < 0)
					throw new EndOfStreamException("Truncated LEB128 number");
				if (shift < 64)
					result |= (long)(b & 0x7F) << shift;
				shift += 7;
			} while ((b & 0x80) != 0);
			if (shift < 64 && (b & 0x40) != 0)
				result |= -1L << shift;
			return result;
		}

		/// <summary>
		/// A zero-terminated UTF-8 string; the terminator is consumed.
		/// </summary>
		public string ReadNullTerminatedString()
		{
			var bytes = new System.Collections.Generic.List<byte>();
			for (int b = ReadByte(); b > 0; b = ReadByte())
				bytes.Add((byte)b);
			return Encoding.UTF8.GetString(bytes.ToArray());
		}
	}

	/// <summary>
	/// The section with the given name, as a stream; null if the file has none, or an exception
	/// when required is set.
	/// </summary>
	public ElfSectionStream OpenSectionStream(string name, bool required)
	{
		var section = _Sections.FirstOrDefault(s => s.Name == name);
		if (section == null)
		{
			if (required)
				throw new Exception("Missing " + name + " section in " + (Path ?? "the ELF file"));
			return null;
		}
		return new ElfSectionStream(ReadSectionData(section));
	}

	public virtual void Dispose()
	{
		if (_OwnsStream)
			_Stream.Dispose();
	}
}
