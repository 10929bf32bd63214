/*
 * Loads an ELF file into editable blocks: the file header, the program header table, each
 * section's bytes and the section header table. Callers can add sections, symbols and strings,
 * change symbol values and patch relocations, and then Save lays the file out again and writes it.
 * The constructor checks that these blocks cover every non-zero byte, so rewriting them loses
 * nothing. AddSymbol and AddString2 only queue data that Save appends to .symtab and .strtab,
 * while SetSymbolValue records changes that Save writes and ApplyRelocations uses. Save groups
 * sections by load address, keeps their spacing inside each group, rebuilds the program headers
 * and writes the blocks in offset order with zero padding between them.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

public class ElfFile
{
	/// <summary>
	/// Always the block at offset 0; Save rewrites its program header and section header fields.
	/// </summary>
	private FileHeaderSection _HeaderSection;

	public readonly ProgramHeaderTable ProgramHeaders;

	string FileName;

	/// <summary>
	/// Set from the section named ".symtab"; stays null if there is none, which makes AddSymbol
	/// throw.
	/// </summary>
	readonly ElfSection _SymbolTable;

	/// <summary>
	/// Set from the section named ".strtab", which receives the strings queued by AddString2.
	/// </summary>
	readonly ElfSection _StringTable;

	public int SymbolTableIndex => _SymbolTable?.Index ?? 0;

	List<ElfSection> _Sections = new List<ElfSection>();

	/// <summary>
	/// Symbols queued by AddSymbol, which Save appends to the end of .symtab.
	/// </summary>
	List<IELFSymbol> _PendingSymbols = new List<IELFSymbol>();

	/// <summary>
	/// Keyed by symbol index, so a later SetSymbolValue for the same symbol replaces the earlier
	/// one.
	/// </summary>
	Dictionary<int, SymbolUpdate> _UpdatedSymbols = new Dictionary<int, SymbolUpdate>();

	/// <summary>
	/// UTF-8 bytes, each string followed by a zero terminator, which Save appends to .strtab.
	/// </summary>
	List<byte> _Strings = new List<byte>();

	public ElfFile(string path, ElfBase.LoadCallback loadingOptions = null)
	{
		FileName = path;
		// Every block with its size in the file, used only for the coverage check below.
		var sections = new List<LayoutEntry>();

		using (var reader = new ElfBase(path, loadingOptions, null))
		{
			var h = reader.Header;

			_HeaderSection = new FileHeaderSection { Offset = 0, Header = h };
			sections.Add(new LayoutEntry(_HeaderSection, h.HeaderSize));

			var rawSections = reader.QuerySectionInfo();

			for (int i = 0; i < rawSections.Count; i++)
			{
				var rawSnection = rawSections[i];
				// Sections without contents get an empty array, so their layout size is zero and
				// the coverage check skips them.
				var rawContents = rawSnection.Entry.HasContents ? reader.ReadSectionData(rawSnection.Entry) : (new byte[0]);

				var section = new ElfSection { Offset = (long)rawSnection.Entry.SHOffset, Data = rawContents, Header = rawSnection.Entry, Name = rawSnection.Name, Index = i };
				_Sections.Add(section);
				sections.Add(new LayoutEntry(section, rawContents.Length));
				if (rawSnection.Name == ".symtab")
					_SymbolTable = section;
				else if (rawSnection.Name == ".strtab")
					_StringTable = section;
			}

			ProgramHeaders = new ProgramHeaderTable(reader, h);
			// Gives each section that lies inside a segment a copy of that segment and a load
			// address, which Save later uses for grouping.
			ProgramHeaders.AssignSegments(_Sections.ToArray());
			sections.Add(new LayoutEntry(ProgramHeaders, h.ProgramHeaderEntrySize * h.ProgramHeaderCount));

			sections.Add(new LayoutEntry(new SectionHeaderTable { Offset = (long)h.SectionHeaderOffset }, h.SectionHeaderCount * h.SectionHeaderEntrySize));

			sections.Sort((x, y) => x.Block.Offset.CompareTo(y.Block.Offset));

			//Ensure we don't miss anything
			long at = 0;
			foreach (var section in sections)
			{
				if (section.Size == 0)
					continue;

				// Bytes between the end of the previous block and this one may only be zero
				// padding, because Save writes only known blocks. For example, if one block ends
				// at 0x134 and the next starts at 0x140, bytes 0x134 to 0x13F are read and
				// checked.
				if (section.Block.Offset != at)
				{
					var padding = reader.ReadBytes(at, (int)(section.Block.Offset - at));
					foreach (var b in padding)
						if (b != 0)
							throw new Exception(string.Format("Area 0x{0:x} - 0x{1:x} inside the ELF file is not occupied by any known entity. The file cannot be edited.", at, section.Block.Offset));
				}
				at = section.Block.Offset + section.Size;
			}

			// Data left after the last block is rejected for the same reason.
			if (reader.FileEnd != at)
				throw new Exception(string.Format("Unaccounted data at the end of the ELF file (0x{0:x} - 0x{1:x}). The file cannot be edited.", at, reader.FileEnd));
		}
	}

	/// <summary>
	/// Queues a new symbol and returns the index it will have; sectionIndex and value are stored as
	/// given.
	/// </summary>
	public int AddSymbol(string name, ulong value, int sectionIndex, StepCode type, int size = 0, SymbolBinding binding = SymbolBinding.Global)
	{
		if (_SymbolTable == null)
			throw new Exception("Missing symbol table in the ELF file");

		var sym = FileHeader.Is64Bit ? new ELFSymbol64() : (IELFSymbol)new ELFSymbol32();
		sym.Name = AddString2(name);
		sym.Value = (uint)value;
		sym.Size = (uint)size;
		// The binding goes into the high four bits and the type into the low four.
		sym.Info = (byte)((((byte)binding) << 4) | ((byte)type));
		sym.SectionIndex = (ushort)sectionIndex;
		_PendingSymbols.Add(sym);
		// Existing entries plus the symbol's place in the queue: a 0x180-byte table with 16-byte
		// entries holds 24 symbols, so the first queued symbol gets 24 and the second gets 25.
		return _PendingSymbols.Count - 1 + _SymbolTable.Data.Length / (int)_SymbolTable.Header.SHEntSize;
	}

	static ulong AlignTo(ulong value, ulong alignment)
	{
		if (alignment == 0)
			return value;
		// Rounds up by adding alignment-1 and clearing the low bits, which assumes a power of two:
		// 13 with alignment 8 gives 20 & ~7 = 16.
		return (value + alignment - 1) & ~(alignment - 1);
	}

	/// <summary>
	/// Splits the sections into runs that Save can place as one block, keeping the same spacing
	/// between them in the file.
	/// </summary>
	private List<SegmentGroup> CreateSectionGroups()
	{
		List<ElfSection> sections = new List<ElfSection>(_Sections);
		sections.Sort((c, b) =>
		{
			// Sections without a load address sort as 0xFFFFFFFF so they come last; ties put the
			// smaller section first.
			int rc = (c.NewAddress ?? 0xFFFFFFFF).CompareTo(b.NewAddress ?? 0xFFFFFFFF);
			if (rc != 0) return rc;
			return c.Header.SHSize.CompareTo(b.Header.SHSize);
		});

		List<SegmentGroup> rv = new List<SegmentGroup>();

		SegmentGroup group = null;
		ElfSection prev = null;
		foreach (var section in sections)
		{
			// Skips entries with type 0 and offset 0, such as the null section at index 0.
			if (section.Header.SHType == 0 && section.Header.SHOffset == 0)
				continue;
			bool sameGroup = false;
			if (prev != null && group != null)
			{
				// Sections without a load address join only a run of other sections without one.
				if (!section.NewAddress.HasValue)
					sameGroup = !prev.NewAddress.HasValue;
				else
				{
					sameGroup = true;
					// A section joins the run only if its gap to the previous section is the same
					// in load addresses and in original addresses, is not negative and is no
					// larger than its alignment. For example, prev at 0x1000 (size 0x20, load
					// 0x8000) and this at 0x1024 (load 0x8024) give 4 for both.
					var addrDistance = (long)(section.NewAddress.Value - (prev.NewAddress.GetValueOrDefault(0xFFFFFFFF) + prev.Header.SHSize));
					var baseDistance = (long)(section.Header.SHAddr - (prev.Header.SHAddr + prev.Header.SHSize));
					if (addrDistance != baseDistance)
						sameGroup = false;
					else if (addrDistance < 0 || (ulong)addrDistance > section.Header.SHAddrAlign)
						sameGroup = false;
				}
			}

			if (!sameGroup)
			{
				if (group != null)
					rv.Add(group);
				group = new SegmentGroup() { HasAddress = section.NewAddress.HasValue, Segment = section.Segment?.Duplicate() };
			}

			group.Sections.Add(section);
			prev = section;
		}

		// Adds the last run, which the loop never closes.
		rv.Add(group);
		return rv;
	}

	/// <summary>
	/// Records a new value, and optionally a size, for an existing symbol; Save writes it and
	/// ApplyRelocations repoints relocations to it.
	/// </summary>
	public void SetSymbolValue(ElfSymbol symbol, ulong address, ulong? size = null)
	{
		_UpdatedSymbols[symbol.Index] = new SymbolUpdate() { Symbol = symbol, Address = address, Size = size };
	}

	public AddressReference[] ReadRelocations(byte[] rawData, uint sectionType)
	{
		return new ElfBase.RelocationTable(FileHeader.Is64Bit, sectionType, rawData).LoadRelocationsWithoutAddend();
	}

	/// <summary>
	/// 32-bit entries are 8 bytes: the address, then info holding the symbol index above an 8-bit
	/// type, e.g. index 5 and type 2 give 0x502.
	/// </summary>
	byte[] Save_rel_entries32(AddressReference[] values)
	{
		byte[] rv = new byte[values.Length * 8];
		for (int i = 0; i < values.Length; i++)
		{
			BitConverter.GetBytes(values[i].Address).CopyTo(rv, i * 8);
			BitConverter.GetBytes((uint)((values[i].Index << 8) | values[i].TypeCode & 0xff)).CopyTo(rv, i * 8 + 4);
		}

		return rv;
	}

	/// <summary>
	/// 64-bit entries are 16 bytes: the address, then info with the symbol index in the upper 32
	/// bits and the type in the lower 32.
	/// </summary>
	byte[] Save_rel_entries64(AddressReference[] values)
	{
		byte[] rv = new byte[values.Length * 16];
		for (int i = 0; i < values.Length; i++)
		{
			BitConverter.GetBytes(values[i].Address).CopyTo(rv, i * 16);
			BitConverter.GetBytes((ulong)(uint)values[i].Index << 32 | (uint)values[i].TypeCode).CopyTo(rv, i * 16 + 8);
		}

		return rv;
	}

	public byte[] EncodeRelocations(AddressReference[] relocations, uint sectionType)
	{
		// Only section type 9 is encoded; any other type throws.
		if (sectionType != 9)
			throw new NotImplementedException("Saving of relocations with addends is not supported");

		return FileHeader.Is64Bit ? Save_rel_entries64(relocations) : Save_rel_entries32(relocations);
	}

	/// <summary>
	/// Returns the first allocated section whose original address range holds the address, or null.
	/// </summary>
	public ElfSection FindSectionAt(ulong address)
	{
		foreach (var section in _Sections)
		{
			if (section.Header.IsAllocated && section.ContainsAddress(address))
				return section;
		}
		return null;
	}

	/// <summary>
	/// Appends the text to the section-name string table chosen by the header's SectionNameIndex,
	/// writing it at once, and returns its offset there.
	/// </summary>
	uint AddString(string text)
	{
		var section = _Sections[_HeaderSection.Header.SectionNameIndex];
		if (section.Header.SHType != 3)
			throw new Exception("Cannot modify ELF file: invalid string table");

		int position = section.Data.Length;
		byte[] bytes = Encoding.UTF8.GetBytes(text);

		// The resize leaves one zero byte after the text, which ends the string.
		Array.Resize(ref section.Data, position + bytes.Length + 1);
		bytes.CopyTo(section.Data, position);
		return (uint)position;
	}

	/// <summary>
	/// Queues the text for .strtab and returns the offset it will have after Save appends the
	/// queue, e.g. a 0x200-byte table with 10 bytes already queued gives 0x20A.
	/// </summary>
	uint AddString2(string text)
	{
		if (_StringTable?.Header?.SHType != 3)
			throw new Exception("Cannot modify ELF file: no string table");

		int position = _Strings.Count;
		_Strings.AddRange(Encoding.UTF8.GetBytes(text));
		_Strings.Add(0);

		return (uint)(_StringTable.Data.Length + position);
	}

	/// <summary>
	/// Adds the new name to the section-name table; the old name's bytes stay in place.
	/// </summary>
	public void RenameSection(ElfSection section, string newName)
	{
		section.Header.SHName = AddString(newName);
	}

	/// <summary>
	/// Creates a section at the end of the list; its file offset is chosen by Save, and newAddress
	/// decides whether it is grouped into a loadable segment.
	/// </summary>
	public ElfSection AddSection(string name, byte[] data, ulong baseAddress, ulong? newAddress, SectionParameters options)
	{
		IELFSectionEntry entry = FileHeader.Is64Bit ? new ELFSectionEntry64() : new ELFSectionEntry32();
		entry.SHName = AddString(name);
		entry.SHType = (uint)(int)options.Type;
		entry.SHFlags = (uint)(int)options.Flags;
		entry.SHAddr = (uint)(baseAddress);
		// An alignment of 0 in the options becomes 4.
		entry.SHAddrAlign = options.Alignment != 0 ? (uint)options.Alignment : 4u;
		entry.SHSize = (ulong)((data != null) ? data.Length : 0);

		// Index is the section's position in the list and also its index in the rewritten section
		// header table.
		var section = new ElfSection { Name = name, Data = data ?? new byte[0], NewAddress = newAddress, Index = _Sections.Count, Header = entry };
		_Sections.Add(section);
		return section;
	}

	public List<ElfSymbol> ReadSymbols()
	{
		return ReadSymbolsWith(ResolverOptions.AddNullStringForZeroItem);
	}

	/// <summary>
	/// Reads only the current .symtab bytes, so queued symbols show up only after Save.
	/// </summary>
	public List<ElfSymbol> ReadSymbolsWith(ResolverOptions zeroItemOptions)
	{
		var symbolData = _SymbolTable.Data;
		var stringData = _Sections.FirstOrDefault(s => s.Name == ".strtab")?.Data;
		return ElfBase.ReadSymbols(symbolData, stringData, _HeaderSection.Header, zeroItemOptions);
	}

	public void Save(string path = null)
	{
		if (_PendingSymbols.Count > 0)
		{
			// Queued symbols are appended first; each must serialize to exactly the table's entry
			// size.
			byte[] bytes = ElfBase.ToBytes(_PendingSymbols.ToArray());
			if (bytes.Length / _PendingSymbols.Count != (int)_SymbolTable.Header.SHEntSize)
				throw new Exception("Symbol table entry size mismatch");

			int pos = _SymbolTable.Data.Length;

			Array.Resize(ref _SymbolTable.Data, pos + bytes.Length);
			bytes.CopyTo(_SymbolTable.Data, pos);
			_PendingSymbols.Clear();
		}

		if (_UpdatedSymbols.Count > 0)
		{
			var elf64 = _HeaderSection.Header.Is64Bit;
			foreach (var kv in _UpdatedSymbols)
			{
				// The value field starts 8 bytes into a 64-bit entry and 4 into a 32-bit one; e.g.
				// index 5 with 24-byte entries puts it at 128.
				var newArea = kv.Key * (int)(_SymbolTable.Header.SHEntSize) + (elf64 ? 8 : 4);
				ulong oldval;
				byte[] newval;
				if (elf64)
				{
					oldval = BitConverter.ToUInt64(_SymbolTable.Data, newArea);
					newval = BitConverter.GetBytes(kv.Value.Address);
				}
				else
				{
					oldval = BitConverter.ToUInt32(_SymbolTable.Data, newArea);
					newval = BitConverter.GetBytes((uint)kv.Value.Address);
				}

				// The stored value must still match the address the symbol was read with;
				// otherwise the update is rejected.
				if (oldval != kv.Value.Symbol.Address)
					throw new Exception("Unexpected old symbol address for " + kv.Value.Symbol.Name);
				newval.CopyTo(_SymbolTable.Data, newArea);

				if (kv.Value.Size.HasValue)
				{
					// The size field follows the value: at 16 bytes for 64-bit entries and 8 for
					// 32-bit ones.
					newArea = kv.Key * (int)(_SymbolTable.Header.SHEntSize) + (elf64 ? 16 : 8);
					if (elf64)
						BitConverter.GetBytes(kv.Value.Size.Value).CopyTo(_SymbolTable.Data, newArea);
					else
						BitConverter.GetBytes((uint)kv.Value.Size.Value).CopyTo(_SymbolTable.Data, newArea);
				}
			}
		}

		// Strings go in after the symbols, in queue order, so the offsets returned by AddString2
		// land where promised.
		if (_Strings.Count > 0)
		{
			var oldSize = _StringTable.Data.Length;
			Array.Resize(ref _StringTable.Data, oldSize + _Strings.Count);
			_Strings.CopyTo(_StringTable.Data, oldSize);
			_Strings.Clear();
		}

		//////////////////////////////////////////////////////
		//// Recalculate Section Layout
		_HeaderSection.Offset = 0;
		// The program header table sits right after the file header, with one entry per group that
		// has a load address.
		var groupedSections = CreateSectionGroups();

		var loadableSegments = groupedSections.Count(g => g.HasAddress);
		ProgramHeaders.Segments = new IELFProgramHeader[loadableSegments];

		var headerSize = Marshal.SizeOf(FileHeader.Is64Bit ? typeof(ELFProgramHeader64) : typeof(ELFProgramHeader32));

		int curSegment = 0;

		ulong curPosition = _HeaderSection.Header.HeaderSize;
		ProgramHeaders.Offset = (long)curPosition;
		curPosition += (ulong)(headerSize * ProgramHeaders.Segments.Length);

		_HeaderSection.Header.ProgramHeaderOffset = (uint)ProgramHeaders.Offset;
		_HeaderSection.Header.ProgramHeaderCount = (ushort)ProgramHeaders.Segments.Length;
		_HeaderSection.Header.ProgramHeaderEntrySize = (ushort)headerSize;

		foreach (var group in groupedSections)
		{
			if (group.HasAddress)
			{
				// Reuses the copied segment of the first section in the group that has one;
				// otherwise a new segment is created.
				IELFProgramHeader existingSegment = null;
				foreach (var s in group.Sections)
				{
					if (s.Segment != null)
					{
						existingSegment = s.Segment;
						break;
					}
				}

				if (existingSegment != null)
					ProgramHeaders.Segments[curSegment] = existingSegment;
				else
				{
					var segment = FileHeader.Is64Bit ? new ELFProgramHeader64() : (IELFProgramHeader)new ELFProgramHeader32();
					segment.Alignment = 16;
					segment.Flags = 7;
					segment.Type = 1;
					ProgramHeaders.Segments[curSegment] = segment;
				}

				// The group starts at the segment's alignment; an alignment of 0 leaves the
				// position as it is.
				curPosition = AlignTo(curPosition, ProgramHeaders.Segments[curSegment].Alignment);
			}

			ElfSection prev = null;
			foreach (var s in group.Sections)
			{
				if (group.HasAddress)
				{
					if (prev != null)
					{
						// Keeps the original address gap: with prev at offset 0x400 and addresses
						// 0x1000 and 0x1100, this section goes to 0x500.
						ulong gap = s.Header.SHAddr - prev.Header.SHAddr;
						long newAddr = prev.Offset + (long)gap;
						if (newAddr < (long)curPosition)
							throw new Exception("Cannot place the " + s.Name + " section in " + FileName + ". Relative offset would be negative.");

						ulong alignment = (ulong)newAddr - curPosition;
						// Throws only if the gap is both more than twice the section's alignment
						// and more than 1 MiB.
						if (alignment > s.Header.SHAddrAlign * 2 && alignment > (1024 * 1024))
							throw new Exception(string.Format("Cannot place the {0} section in {1}. Section gap ({2}) exceeds section alignment", s.Name, FileName, alignment));
						curPosition += alignment;
					}
				}
				else if (s.Header.HasContents)
				{
					// Sections outside any segment are only aligned one after another.
					curPosition = AlignTo(curPosition, s.Header.SHAddrAlign);
				}

				s.Offset = (long)curPosition;
				curPosition += (ulong)s.Data.Length;

				// Only sections with contents become the reference for the next gap and for
				// FileSize.
				if (s.Header.HasContents)
					prev = s;
			}

			if (group.HasAddress)
			{
				var first = group.Sections[0];
				var last = group.Sections[group.Sections.Count - 1];
				ProgramHeaders.Segments[curSegment].Offset = (uint)first.Offset;
				ProgramHeaders.Segments[curSegment].VirtualAddress = (uint)first.Header.SHAddr;
				ProgramHeaders.Segments[curSegment].PhysicalAddress = (uint)first.NewAddress.GetValueOrDefault();
				// FileSize ends at the last section with contents; MemorySize spans to the end of
				// the last section's address range.
				if (prev == null)
					ProgramHeaders.Segments[curSegment].FileSize = 0;
				else
					ProgramHeaders.Segments[curSegment].FileSize = (uint)(prev.Offset + prev.Data.Length - first.Offset);
				ProgramHeaders.Segments[curSegment].MemorySize = (uint)(last.Header.SHAddr + last.Header.SHSize - first.Header.SHAddr);
				curSegment++;
			}
		}

		// The section header table goes after everything else, aligned to 4.
		curPosition = AlignTo(curPosition, 4);

		for (int i = 0; i < _Sections.Count; i++)
		{
			_Sections[i].Header.SHOffset = (uint)_Sections[i].Offset;
			// Sections without contents keep their header size, because their empty data would
			// otherwise set it to zero.
			if (_Sections[i].Header.HasContents)
				_Sections[i].Header.SHSize = (uint)_Sections[i].Data.Length;
		}

		SectionHeaderTable headerSegment = new SectionHeaderTable();
		headerSegment.Offset = (long)curPosition;
		headerSegment.Headers = _Sections.Select(s => s.Header).ToArray();

		_HeaderSection.Header.SectionHeaderOffset = (uint)headerSegment.Offset;
		_HeaderSection.Header.SectionHeaderCount = (ushort)_Sections.Count;

		//////////////////////////////////////////////////////
		//// Save all the sections at their new locations
		var segments = new List<ElfBlock>() { _HeaderSection, ProgramHeaders, headerSegment };
		foreach (var section in _Sections)
			segments.Add(section);

		// Blocks are written in offset order so the stream position can be checked against each
		// offset.
		segments.Sort((x, y) => x.Offset.CompareTo(y.Offset));

		using (Stream dest = new FileStream(path ?? FileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
		{
			foreach (var segment in segments)
			{
				byte[] bytes = segment.GetContent();
				// Empty blocks are not written and take no space.
				if (bytes.Length == 0)
					continue;

				if (segment.Offset < dest.Position)
					throw new Exception("Overlapping section detected: " + segment.ToString());

				// Gaps are filled with zeros, matching the padding the constructor required.
				if (segment.Offset > dest.Position)
				{
					var padding = new byte[segment.Offset - dest.Position];
					dest.Write(padding, 0, padding.Length);
				}

				dest.Write(bytes, 0, bytes.Length);
			}
		}
	}

	public IEnumerable<ElfSection> Sections => _Sections;

	public IFileHeader FileHeader => _HeaderSection.Header;

	/// <summary>
	/// Counts, for each symbol index, the relocations that refer to it in allocated sections with
	/// contents. Relocation sections are matched to their target through SHInfo.
	/// </summary>
	public Dictionary<int, int> CountSymbolRelocations()
	{
		var sections = Sections.Where(x => x.Header.SHType == 9 || x.Header.SHType == 4).ToOverridingDictionary(x => (int)x.Header.SHInfo);
		Dictionary<int, int> rv = new Dictionary<int, int>();

		foreach (var section in Sections)
			if (section.Header.HasContents && section.Header.IsAllocated && sections.TryGetValue(section.Index, out var relocationSection))
			{
				AddressReference[] rels = ReadRelocations(relocationSection.Data, relocationSection.Header.SHType);
				for (int i = 0; i < rels.Length; i++)
				{
					rv.TryGetValue(rels[i].Index, out var prev);
					rv[rels[i].Index] = prev + 1;
				}
			}

		return rv;
	}

	/// <summary>
	/// Patches the bytes of allocated sections wherever a relocation refers to a symbol changed by
	/// SetSymbolValue, passing the old and new addresses. It returns the number of relocations it
	/// applied.
	/// </summary>
	public int ApplyRelocations(RelocationEngine relocator)
	{
		var sections = Sections.Where(x => x.Header.SHType == 9 || x.Header.SHType == 4).ToOverridingDictionary(x => (int)x.Header.SHInfo);

		int rv = 0;
		using (var r = new RelocationWriters.Relocator(relocator))
			foreach (var section in Sections)
				if (section.Header.HasContents && section.Header.IsAllocated && sections.TryGetValue(section.Index, out var relocationSection))
				{
					var rels = ReadRelocations(relocationSection.Data, relocationSection.Header.SHType);
					for (int i = 0; i < rels.Length; i++)
					{
						if (_UpdatedSymbols.TryGetValue(rels[i].Index, out var update))
						{
							// The patch position is the relocation address minus the section's
							// original start address.
							r.Relocate(rels[i].Address, rels[i].TypeCode, update.Symbol.Address, update.Address, section.Data, (int)(rels[i].Address - section.Header.SHAddr));
							rv++;
						}
					}
				}

		return rv;
	}

	/// <summary>
	/// A piece of the output file with the offset where Save writes its bytes.
	/// </summary>
	public abstract class ElfBlock
	{
		public long Offset;

		public abstract byte[] GetContent();

		public override string ToString()
		{
			return string.Format("{0} @ 0x{1:x8}", GetType().Name, Offset);
		}
	}

	public class ElfSection : ElfBlock, ISectionPlacement
	{
		private IELFSectionEntry _Header;

		public string Name;

		/// <summary>
		/// Load address from the enclosing segment or from AddSection; null means the section is
		/// placed outside loadable segments.
		/// </summary>
		private ulong? _NewAddress;

		public byte[] Data;

		private IELFProgramHeader _Segment;

		public int Index;

		public IELFSectionEntry Header
		{
			get { return _Header; }
			set { _Header = value; }
		}

		public ulong? NewAddress
		{
			get { return _NewAddress; }
			set { _NewAddress = value; }
		}

		public IELFProgramHeader Segment
		{
			get { return _Segment; }
			set { _Segment = value; }
		}

		/// <summary>
		/// The end of the section's original address range, not a file offset.
		/// </summary>
		public ulong EndOffset => Header.SHAddr + Header.SHSize;

		public ulong? NewEndAddress => NewAddress + Header.SHSize;

		public bool IsExecutable
		{
			get { return (Header.SHFlags & 4ul) != 0; }
		}

		/// <summary>
		/// Matches ".gdb_index" exactly, or any name starting with one of the listed prefixes.
		/// </summary>
		public bool IsDebugSection
		{
			get
			{
				if (Name == ".gdb_index")
					return true;
				string[] names = new string[] { ".debug", ".gnu.linkonce.wi.", ".line", ".stab", ".zdebug" };
				foreach (var name in names)
					if (Name.StartsWith(name))
						return true;
				return false;
			}
		}

		public override string ToString()
		{
			return string.Format("{0} [{1:x4}]: 0x{2:x8} - 0x{3:x8} in ELF file", Name, Header.SHType, Offset, (Offset + Data?.Length).GetValueOrDefault());
		}

		public override byte[] GetContent()
		{
			return Data;
		}

		public bool ContainsAddress(ulong address)
		{
			// Half-open range: the end address itself is outside.
			return address >= Header.SHAddr && address < EndOffset;
		}
	}

	public class SectionHeaderTable : ElfBlock
	{
		public IELFSectionEntry[] Headers;

		public override byte[] GetContent()
		{
			return ElfBase.ToBytes(Headers);
		}
	}

	public class FileHeaderSection : ElfBlock
	{
		public IFileHeader Header;

		public override byte[] GetContent()
		{
			return StructSerializer.ToBytes(Header);
		}
	}

	public class ProgramHeaderTable : ElfBlock
	{
		public IELFProgramHeader[] Segments;

		/// <summary>
		/// Reads ProgramHeaderCount entries of ProgramHeaderEntrySize bytes each, starting at the
		/// header's offset.
		/// </summary>
		internal ProgramHeaderTable(ElfBase reader, IFileHeader header)
		{
			Offset = (long)header.ProgramHeaderOffset;
			var data = reader.ReadBytes((long)header.ProgramHeaderOffset, header.ProgramHeaderCount * header.ProgramHeaderEntrySize);
			Segments = new IELFProgramHeader[header.ProgramHeaderCount];
			var itemReader = reader.GetReader(typeof(IELFProgramHeader));
			for (int i = 0; i < Segments.Length; i++)
			{
				IELFProgramHeader currentEntry = (IELFProgramHeader)itemReader.ReadObject(data, i * header.ProgramHeaderEntrySize);
				Segments[i] = currentEntry;
			}
		}

		/// <summary>
		/// Each section fully inside a segment's file range gets a copy of that segment and a load
		/// address shifted by the segment's physical base. For example, VA 0x20000000 and PA
		/// 0x08004000 map 0x20000010 to 0x08004010; a later matching segment overrides an earlier
		/// one.
		/// </summary>
		internal void AssignSegments(IEnumerable<ISectionPlacement> sections)
		{
			for (int i = 0; i < Segments.Length; i++)
			{
				var segment = Segments[i];

				foreach (var section in sections)
				{
					if (section.Header.SHAddr >= segment.VirtualAddress && section.Header.SHAddr + section.Header.SHSize <= segment.VirtualAddress + segment.FileSize)
					{
						section.Segment = segment?.Duplicate();
						section.NewAddress = section.Header.SHAddr - segment.VirtualAddress + segment.PhysicalAddress;
					}
				}
			}
		}

		public override byte[] GetContent()
		{
			return ElfBase.ToBytes(Segments);
		}
	}

	private class LayoutEntry
	{
		public readonly ElfBlock Block;

		/// <summary>
		/// Size in the file, used only for the constructor's coverage check.
		/// </summary>
		public readonly int Size;

		public LayoutEntry(ElfBlock block, int size)
		{
			Block = block;
			Size = size;
		}

		public override string ToString()
		{
			return Block.ToString();
		}
	}

	/// <summary>
	/// A run of sections placed as one block by Save.
	/// </summary>
	private class SegmentGroup
	{
		public IELFProgramHeader Segment;
		public bool HasAddress;
		public List<ElfSection> Sections = new List<ElfSection>();
	}

	public struct SectionParameters
	{
		public SectionType Type;

		public SectionFlags Flags;

		/// <summary>
		/// An alignment of 0 makes AddSection use 4.
		/// </summary>
		public int Alignment;

		public static SectionParameters Code = new SectionParameters() { Type = SectionType.Text, Flags = SectionFlags.Alloc | SectionFlags.Write };

		public static SectionParameters Data = new SectionParameters() { Type = SectionType.Data, Flags = SectionFlags.Alloc | SectionFlags.Write };

		public static SectionParameters Bss = new SectionParameters() { Type = SectionType.NoBits, Flags = 0, Alignment = 8 };
	}

	/// <summary>
	/// A pending change for one symbol, applied to .symtab by Save.
	/// </summary>
	private struct SymbolUpdate
	{
		public ElfSymbol Symbol;

		public ulong Address;

		public ulong? Size;
	}
}
