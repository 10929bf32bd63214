using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.ELFParser;

/// <summary>
/// What the symbol loader keeps of one DWARF compile unit: its name and header, its functions and
/// variables with their addresses, source files and types, its line program, and the types it
/// declares.
/// </summary>
public class CompilationUnit
{
	/// <summary>
	/// The header values that later reads of the unit's lists and expressions need.
	/// </summary>
	public struct CompileUnitHeader
	{
		public ushort Version;
		public byte AddressSize;
		public bool Is64BitFormat;
		/// <summary>
		/// The unit's DW_AT_low_pc: the base of its range and location lists.
		/// </summary>
		public ulong BaseAddress;
	}

	/// <summary>
	/// A function or variable of the unit.
	/// </summary>
	public struct Function2
	{
		public string Name;
		/// <summary>
		/// Entry address of a function or address of a variable; 0 when it has none.
		/// </summary>
		public ulong Address;
		public ulong Size;
		/// <summary>
		/// Declaration line, counted from 1; 0 when unknown.
		/// </summary>
		public int Line;
		/// <summary>
		/// Declaration file as an index into the collection's SourceFileTable; -1 when unknown.
		/// </summary>
		public int FileIndex;
		public bool IsFunction;
		public bool IsExternal;
		/// <summary>
		/// Offset of the symbol's entry in .debug_info.
		/// </summary>
		public int DieOffset;
		/// <summary>
		/// Offset of the function's list in .debug_ranges or .debug_rnglists when its code is not
		/// one contiguous range; otherwise null.
		/// </summary>
		public ulong? RangesOffset;
		public EntityId Type;

		public ulong EndAddress => Address + Size;

		public override string ToString()
		{
			return string.Format("{0} at 0x{1:x}", Name, Address);
		}
	}

	public readonly string Name;
	public readonly string CompilationDirectory;
	public readonly CompileUnitHeader Header;
	public readonly int Index;
	public readonly Function2[] Symbols;
	public readonly LineProgram LineProgram;
	/// <summary>
	/// The files the unit's line table names, as indices into Files.
	/// </summary>
	readonly int[] _FileIndices;
	readonly SourceFileTable _Files;
	/// <summary>
	/// The unit's own TypeCollection, or the merged TypeDictionary once types have been merged.
	/// </summary>
	public Scope ExportedTypes { get; private set; }

	public ulong BaseAddress => Header.BaseAddress;
	public int SymbolCount => Symbols.Length;
	public IEnumerable<Function2> Functions => Symbols.Where(s => s.IsFunction);

	CompilationUnit(string name, string compilationDirectory, CompileUnitHeader header, int index, Function2[] symbols, LineProgram lineProgram, int[] fileIndices, SourceFileTable files, Scope exportedTypes)
	{
		Name = name;
		CompilationDirectory = compilationDirectory;
		Header = header;
		Index = index;
		Symbols = symbols;
		LineProgram = lineProgram;
		_FileIndices = fileIndices;
		_Files = files;
		ExportedTypes = exportedTypes;
	}

	public override string ToString()
	{
		return Name ?? "(unnamed unit)";
	}

	/// <summary>
	/// The files that the unit's line table names, one entry per file.
	/// </summary>
	public IEnumerable<SourceLocation3> AllFiles
	{
		get
		{
			return _FileIndices.EnsureNotNull().Where(i => i >= 0).Distinct().Select(i => new SourceLocation3(default(Function2), _Files.GetFile(i)));
		}
	}

	/// <summary>
	/// The full path of a file by its index in the collection's file table.
	/// </summary>
	public string GetFileName(int fileIndex)
	{
		return fileIndex < 0 ? null : _Files.GetFile(fileIndex);
	}

	public int PointerCount => Symbols.Length;
	public EntityId GetTypeAtIndex(int index) => Symbols[index].Type;
	public void SetTypeAtIndex(int index, EntityId type) => Symbols[index].Type = type;

	internal void MergeTypes(TypeDictionary types)
	{
		ExportedTypes = types;
	}

	public static bool IsFunctionTag(DwarfConstants.dwarf_tag tag)
	{
		return tag == DwarfConstants.dwarf_tag.DW_TAG_subprogram || tag == DwarfConstants.dwarf_tag.DW_TAG_inlined_subroutine || tag == DwarfConstants.dwarf_tag.DW_TAG_entry_point;
	}

	/// <summary>
	/// Joins a directory and a file name as DWARF line tables do: a rooted name stands alone.
	/// </summary>
	public static string CombinePath(string directory, string file)
	{
		if (string.IsNullOrEmpty(directory))
			return file;
		if (string.IsNullOrEmpty(file))
			return directory;
		if (file[0] == '/' || file[0] == '\\' || (file.Length >= 2 && file[1] == ':'))
			return file;
		char last = directory[directory.Length - 1];
		if (last == '/' || last == '\\')
			return directory + file;
		return directory + (directory.IndexOf('\\') != -1 && directory.IndexOf('/') == -1 ? "\\" : "/") + file;
	}

	/// <summary>
	/// Reads the unit's entries again (they are not kept after loading).
	/// </summary>
	public DebugInfo.DieTree LoadEntries(DwarfReader reader)
	{
		var unit = DebugInfo.ReadUnitAt(reader, _Offset);
		return unit.ReadEntries(reader);
	}

	long _Offset;

	/// <summary>
	/// Maps the entry address of each function, and with the line table loaded the address of
	/// each row inside a function, to the function and the file and line (of the row).
	/// </summary>
	public void AddLineEntries(Dictionary<ulong, SourceLocation3> result)
	{
		var functions = Symbols.Where(s => s.IsFunction && s.Address != 0).OrderBy(s => s.Address).ToArray();
		foreach (var f in functions)
			result[f.Address] = new SourceLocation3(f, GetFileName(f.FileIndex));

		foreach (var line in (LineProgram?.Lines).EnsureNotNull())
		{
			if (!line.HasFile || result.ContainsKey(line.Address))
				continue;
			int i = functions.BinarySearchForLowerBound(line.Address, (f, a) => f.Address.CompareTo(a));
			if (i >= 0 && line.Address < functions[i].EndAddress)
			{
				// The row's file goes with the row's line (counted from 1), not the declaration's.
				var row = functions[i];
				row.Line = line.Line + 1;
				result[line.Address] = new SourceLocation3(row, line.File.FullPath);
			}
		}
	}

	static ulong? GetHighPc(DebugInfo.DieAttributes attributes, ulong lowPc)
	{
		var high = attributes.GetOrDefault(DwarfConstants.dwarf_attribute.DW_AT_high_pc) as DebugInfo.DieAttributes.AttributeValue.DwarfAttribute;
		if (high == null)
			return null;
		// DWARF 4 and later may give the end as a length after the start.
		return high.IsAddress ? high.Value : lowPc + high.Value;
	}

	static bool IsTypeTag(DwarfConstants.dwarf_tag tag)
	{
		switch (tag)
		{
			case DwarfConstants.dwarf_tag.DW_TAG_base_type:
			case DwarfConstants.dwarf_tag.DW_TAG_structure_type:
			case DwarfConstants.dwarf_tag.DW_TAG_class_type:
			case DwarfConstants.dwarf_tag.DW_TAG_union_type:
			case DwarfConstants.dwarf_tag.DW_TAG_enumeration_type:
			case DwarfConstants.dwarf_tag.DW_TAG_typedef:
			case DwarfConstants.dwarf_tag.DW_TAG_pointer_type:
			case DwarfConstants.dwarf_tag.DW_TAG_reference_type:
			case DwarfConstants.dwarf_tag.DW_TAG_rvalue_reference_type:
			case DwarfConstants.dwarf_tag.DW_TAG_const_type:
			case DwarfConstants.dwarf_tag.DW_TAG_volatile_type:
			case DwarfConstants.dwarf_tag.DW_TAG_restrict_type:
			case DwarfConstants.dwarf_tag.DW_TAG_atomic_type:
			case DwarfConstants.dwarf_tag.DW_TAG_array_type:
			case DwarfConstants.dwarf_tag.DW_TAG_subroutine_type:
			case DwarfConstants.dwarf_tag.DW_TAG_unspecified_type:
			case DwarfConstants.dwarf_tag.DW_TAG_ptr_to_member_type:
				return true;
			default:
				return false;
		}
	}

	/// <summary>
	/// Loads one unit. Functions are kept with FileFlags.System, variables with FileFlags.Write,
	/// line-table rows with FileFlags.Read and types with FileFlags.Execute or FileFlags.Hidden;
	/// with Hidden alone the unit resolves its types into the builder's TypeBuilder itself. The
	/// collector, if any, gets the code range of every function and then the unit's DW_AT_ranges
	/// value.
	/// </summary>
	internal static CompilationUnit Create(SymbolCollection.SymbolCollectionBuilder builder, DebugInfo unit, Collector collector, int index)
	{
		DwarfReader reader = builder.Compilation;
		DebugInfo.DieTree tree = unit.ReadEntries(reader);
		DebugInfo.DieRecord root = tree.Root ?? throw new Exception("Empty DWARF unit at offset " + unit.Offset);

		string name = root.GetString(DwarfConstants.dwarf_attribute.DW_AT_name, reader);
		string compDir = root.GetString(DwarfConstants.dwarf_attribute.DW_AT_comp_dir, reader);
		var header = new CompileUnitHeader
		{
			Version = unit.Version,
			AddressSize = unit.AddressSize,
			Is64BitFormat = unit.Is64BitFormat,
			BaseAddress = root.Attributes.GetNumber(DwarfConstants.dwarf_attribute.DW_AT_low_pc) ?? 0,
		};

		LineProgram program = null;
		int[] fileIndices = null;
		ulong? stmtList = root.Attributes.GetNumber(DwarfConstants.dwarf_attribute.DW_AT_stmt_list);
		ElfBase.ElfSectionStream lineStream = stmtList.HasValue ? reader.DebugLine.Open(false) : null;
		if (lineStream != null)
		{
			program = new LineProgram();
			DwarfLineTable table = DwarfLineTable.ReadLineTable(lineStream, stmtList.Value, compDir, reader, unit, name, program);
			bool[] usedFiles = new bool[table.FileCount];
			var lines = LineInfoDecoder.ReadLines(program, lineStream, builder.HasOption(FileFlags.Read), ref usedFiles);
			if (lines != null)
				program.Lines = lines.Entries.OrderBy(l => l.Address).ToArray();
			fileIndices = table.MapFileIndices(builder.Strings, usedFiles, SourceFileTable.HasCode);
		}

		var symbols = new List<Function2>();
		TypeCollection types = null;
		if (builder.HasOption(FileFlags.Execute))
			types = builder.TypeBuilder != null ? builder.DefinitionIndex : new TypeCollection();
		else if (builder.TypeBuilder != null)
			types = new TypeCollection();

		foreach (var entry in tree.Entries.OrderBy(e => e.Offset))
		{
			if (entry.Tag == DwarfConstants.dwarf_tag.DW_TAG_subprogram)
			{
				ulong? low = entry.Attributes.GetNumber(DwarfConstants.dwarf_attribute.DW_AT_low_pc);
				ulong? high = low.HasValue ? GetHighPc(entry.Attributes, low.Value) : null;
				ulong? ranges = entry.Attributes.GetNumber(DwarfConstants.dwarf_attribute.DW_AT_ranges);
				if (low.HasValue && high.HasValue && high.Value > low.Value)
					collector?.AddRange(low.Value, high.Value);
				else if (!ranges.HasValue)
					continue;

				if (builder.HasOption(FileFlags.System))
					symbols.Add(MakeSymbol(tree, entry, reader, fileIndices, true, low ?? 0, (high ?? 0) - (low ?? 0), ranges));
			}
			else if (entry.Tag == DwarfConstants.dwarf_tag.DW_TAG_variable && builder.HasOption(FileFlags.Write))
			{
				// Only variables with a fixed address: globals and static locals.
				byte[] location = entry.GetBlock(DwarfConstants.dwarf_attribute.DW_AT_location);
				if (location == null || location.Length != 1 + unit.AddressSize || location[0] != DwarfExpression.DW_OP_addr)
					continue;
				ulong address = 0;
				for (int i = 0; i < unit.AddressSize; i++)
					address |= (ulong)location[unit.IsBigEndian ? unit.AddressSize - i : 1 + i] << (8 * i);
				symbols.Add(MakeSymbol(tree, entry, reader, fileIndices, false, address, 0, null));
			}
			else if (types != null && IsTypeTag(entry.Tag))
				types.AddType(entry.Offset, MakeType(tree, entry, reader, fileIndices, builder.Strings));
		}

		var symbolArray = symbols.ToArray();
		if (builder.TypeBuilder != null && builder.DefinitionIndex == null)
		{
			types.Resolve(builder.TypeBuilder);
			types.RemapTokens(symbolArray);
		}

		var result = new CompilationUnit(name, compDir, header, index, symbolArray, program, fileIndices, builder.Strings, builder.TypeBuilder != null ? null : types);
		result._Offset = unit.Offset;
		collector?.Visit(result, root.Attributes.GetOrDefault(DwarfConstants.dwarf_attribute.DW_AT_ranges) as DebugInfo.DieAttributes.AttributeValue.DwarfAttribute);
		return result;
	}

	/// <summary>
	/// The entry that holds the name and declaration of the given one: itself, or the entry its
	/// DW_AT_specification or DW_AT_abstract_origin names within the same unit.
	/// </summary>
	static DebugInfo.DieRecord FindDeclaration(DebugInfo.DieTree tree, DebugInfo.DieRecord entry, DwarfConstants.dwarf_attribute attribute)
	{
		for (int depth = 0; entry != null && depth < 8; depth++)
		{
			if (entry.Attributes.ContainsKey(attribute))
				return entry;
			ulong? target = entry.Attributes.GetNumber(DwarfConstants.dwarf_attribute.DW_AT_specification) ?? entry.Attributes.GetNumber(DwarfConstants.dwarf_attribute.DW_AT_abstract_origin);
			entry = target.HasValue ? tree.GetEntry((long)target.Value, false) : null;
		}
		return null;
	}

	static int MapFile(int[] fileIndices, DebugInfo.DieRecord entry)
	{
		ulong? file = entry?.Attributes.GetNumber(DwarfConstants.dwarf_attribute.DW_AT_decl_file);
		if (!file.HasValue || fileIndices == null || file.Value >= (ulong)fileIndices.Length)
			return -1;
		return fileIndices[(int)file.Value];
	}

	static Function2 MakeSymbol(DebugInfo.DieTree tree, DebugInfo.DieRecord entry, DwarfReader reader, int[] fileIndices, bool isFunction, ulong address, ulong size, ulong? ranges)
	{
		var named = FindDeclaration(tree, entry, DwarfConstants.dwarf_attribute.DW_AT_name);
		var declared = FindDeclaration(tree, entry, DwarfConstants.dwarf_attribute.DW_AT_decl_file);
		var typed = FindDeclaration(tree, entry, DwarfConstants.dwarf_attribute.DW_AT_type);
		var external = FindDeclaration(tree, entry, DwarfConstants.dwarf_attribute.DW_AT_external);
		ulong? type = typed?.Attributes.GetNumber(DwarfConstants.dwarf_attribute.DW_AT_type);
		return new Function2
		{
			Name = named?.GetString(DwarfConstants.dwarf_attribute.DW_AT_name, reader),
			Address = address,
			Size = size,
			Line = (int)(declared?.Attributes.GetNumber(DwarfConstants.dwarf_attribute.DW_AT_decl_line) ?? 0),
			FileIndex = MapFile(fileIndices, declared),
			IsFunction = isFunction,
			IsExternal = external?.Attributes.GetNumber(DwarfConstants.dwarf_attribute.DW_AT_external) == 1,
			DieOffset = (int)entry.Offset,
			RangesOffset = ranges,
			Type = type.HasValue ? EntityId.FromUlong(type.Value) : EntityId.Invalid,
		};
	}

	static Definition MakeType(DebugInfo.DieTree tree, DebugInfo.DieRecord entry, DwarfReader reader, int[] fileIndices, SourceFileTable files)
	{
		ulong? size = entry.Attributes.GetNumber(DwarfConstants.dwarf_attribute.DW_AT_byte_size);
		ulong? baseType = entry.Attributes.GetNumber(DwarfConstants.dwarf_attribute.DW_AT_type);
		int count = 0;
		if (entry.Tag == DwarfConstants.dwarf_tag.DW_TAG_array_type)
		{
			// The element count is the product of the dimensions; an open dimension gives 0.
			count = 1;
			foreach (var range in entry.Children.Where(c => c.Tag == DwarfConstants.dwarf_tag.DW_TAG_subrange_type))
			{
				ulong? n = range.Attributes.GetNumber(DwarfConstants.dwarf_attribute.DW_AT_count);
				ulong? upper = range.Attributes.GetNumber(DwarfConstants.dwarf_attribute.DW_AT_upper_bound);
				ulong lower = range.Attributes.GetNumber(DwarfConstants.dwarf_attribute.DW_AT_lower_bound) ?? 0;
				if (!n.HasValue && upper.HasValue && upper.Value != ulong.MaxValue)
					n = upper.Value - lower + 1;
				count *= (int)(n ?? 0);
			}
		}

		int fileIndex = MapFile(fileIndices, entry);
		return new Definition(entry.Tag, entry.GetString(DwarfConstants.dwarf_attribute.DW_AT_name, reader), size.HasValue ? (int?)size.Value : null,
			baseType.HasValue ? EntityId.FromUlong(baseType.Value) : EntityId.Invalid, count,
			fileIndex < 0 ? null : files.GetFile(fileIndex), entry.Attributes.ContainsKey(DwarfConstants.dwarf_attribute.DW_AT_declaration));
	}

	/// <summary>
	/// Writes what Read reads back: the unit's name, header, symbols and file indices (line-table
	/// rows and the unit's own types are not saved).
	/// </summary>
	internal void Write(BinaryWriter w)
	{
		w.Write(Name ?? "");
		w.Write(CompilationDirectory ?? "");
		w.Write(Header.Version);
		w.Write(Header.AddressSize);
		w.Write(Header.Is64BitFormat);
		w.Write(Header.BaseAddress);
		w.Write(Index);
		w.Write(_Offset);
		w.Write(Symbols.Length);
		foreach (var s in Symbols)
		{
			w.Write(s.Name ?? "");
			w.Write(s.Address);
			w.Write(s.Size);
			w.Write(s.Line);
			w.Write(s.FileIndex);
			w.Write(s.IsFunction);
			w.Write(s.IsExternal);
			w.Write(s.DieOffset);
			w.Write(s.RangesOffset.HasValue);
			w.Write(s.RangesOffset ?? 0);
			w.Write(s.Type.Value);
		}
		var indices = _FileIndices.EnsureNotNull();
		w.Write(indices.Length);
		foreach (var i in indices)
			w.Write(i);
	}

	internal static CompilationUnit Read(BinaryReader r, SourceFileTable files, TypeDictionary types)
	{
		string name = r.ReadString();
		string compDir = r.ReadString();
		var header = new CompileUnitHeader { Version = r.ReadUInt16(), AddressSize = r.ReadByte(), Is64BitFormat = r.ReadBoolean(), BaseAddress = r.ReadUInt64() };
		int index = r.ReadInt32();
		long offset = r.ReadInt64();
		var symbols = new Function2[r.ReadInt32()];
		for (int i = 0; i < symbols.Length; i++)
		{
			symbols[i] = new Function2 { Name = r.ReadString(), Address = r.ReadUInt64(), Size = r.ReadUInt64(), Line = r.ReadInt32(), FileIndex = r.ReadInt32(), IsFunction = r.ReadBoolean(), IsExternal = r.ReadBoolean(), DieOffset = r.ReadInt32() };
			bool hasRanges = r.ReadBoolean();
			ulong ranges = r.ReadUInt64();
			symbols[i].RangesOffset = hasRanges ? ranges : null;
			symbols[i].Type = EntityId.FromRaw(r.ReadUInt32());
		}
		var fileIndices = new int[r.ReadInt32()];
		for (int i = 0; i < fileIndices.Length; i++)
			fileIndices[i] = r.ReadInt32();
		return new CompilationUnit(name.NullIfEmpty(), compDir.NullIfEmpty(), header, index, symbols, null, fileIndices, files, types) { _Offset = offset };
	}
}
