/*
 * Reads the header of one DWARF line-number program from the line section and builds its directory
 * and file-name tables, then resolves table entries to paths and to ids in a project's source file
 * table. ReadLineTable seeks to the unit and decodes the header fields in order. It then passes
 * the stream, now positioned at the file tables, to the reader for the pre-version-5 layout or the
 * version 5 layout. The resulting table holds a directory array and a file array, and each file
 * entry refers to a directory by index. When a LineProgram is passed, it receives the header, the
 * table and the position where the opcodes begin, all of which the interpreter later relies on.
 */
using MeldeTia.Tools;
using ZalmeZa.ELFParser;
using System;
using System.Collections.Generic;
using System.IO;

public class DwarfLineTable
{
    /// <summary>
    /// Directory paths, already combined with the compilation directory by the readers below; file
    /// entries point into this array through DirectoryIndex.
    /// </summary>
    private readonly string[] directories;
    private readonly FileNameEntry[] files;

    internal DwarfLineTable(string[] directories, FileNameEntry[] files)
    {
        this.directories = directories;
        this.files = files;
    }

    /// <summary>
    /// Returns null when there is no file table or the entry has no name; otherwise it joins the
    /// entry's directory with its name, passing a null directory when no directory array exists.
    /// </summary>
    public string GetFilePath(int index)
    {
        FileNameEntry entry = files == null ? default(FileNameEntry) : DataExtensions.TryGet(files, index);
        if (entry.Name == null)
            return null;

        string directory = directories == null ? null : DataExtensions.TryGet(directories, entry.DirectoryIndex);
        return CompilationUnit.CombinePath(directory, entry.Name);
    }

    /// <summary>
    /// Joins a name to one of this table's directories without a stored entry, using the same
    /// lookup as GetFilePath.
    /// </summary>
    internal string JoinPath(int directoryIndex, string fileName)
    {
        FileNameEntry entry = new FileNameEntry(directoryIndex, fileName);
        string directory = directories == null ? null : DataExtensions.TryGet(directories, entry.DirectoryIndex);
        return CompilationUnit.CombinePath(directory, entry.Name);
    }

    /// <summary>
    /// Counts only entries from the table itself; files added by DW_LNE_define_file live in the
    /// LineProgram and are counted on top of this in checkedGetFile.
    /// </summary>
    public int FileCount => files?.Length ?? 0;

    /// <summary>
    /// Reads one version 5 entry-format description and then the entries it describes; both the
    /// directory list and the file-name list use this layout.
    /// </summary>
    private static FileNameEntry[] ReadFileEntries(ElfBase.ElfSectionStream _in, DwarfReader isHex, DebugInfo dwarfParser)
    {
        EntryFormat[] formats = ReadEntryFormats(_in);
        byte[] b = new byte[8];
        uint count = _in.ReadULEB128();
        // Bounds the count by the bytes left in the section before allocating, so a corrupt count
        // of 1,000,000 with 200 bytes remaining throws instead of allocating a huge array.
        if (count > _in.Length - _in.Position)
            throw new IOException("Invalid DWARF file entry count");
        FileNameEntry[] result = new FileNameEntry[(int)count];

        for (int i = 0; i < (int)count; i++)
        {
            // -1 means no directory until a DW_LNCT_directory_index field sets it; MapFileIndices
            // then falls back to splitting the name itself.
            result[i].DirectoryIndex = -1;
            foreach (EntryFormat format in formats)
            {
                bool isPathOrIndex = format.ContentType == DwarfConstants.dwarf_file_table_content_type.DW_LNCT_path || format.ContentType == DwarfConstants.dwarf_file_table_content_type.DW_LNCT_directory_index;
                // Every field in the format is read, including content types that are then
                // ignored, so that the stream stays aligned with the next field; only path and
                // directory-index fields pass false as the last argument.
                DebugInfo.DieAttributes.AttributeValue value = dwarfParser.ReadAttributeValue(_in, default(AbbreviationTable.AttributeSpec), format.Form, b, !isPathOrIndex);

                if (format.ContentType == DwarfConstants.dwarf_file_table_content_type.DW_LNCT_path)
                {
                    DebugInfo.DieAttributes.AttributeValue.StringFormValue str = value as DebugInfo.DieAttributes.AttributeValue.StringFormValue;
                    if (str == null)
                        throw new Exception("Directory name is not a string");
                    result[i].Name = str.GetString(isHex);
                }
                else if (format.ContentType == DwarfConstants.dwarf_file_table_content_type.DW_LNCT_directory_index)
                {
                    DebugInfo.DieAttributes.AttributeValue.DwarfAttribute number = value as DebugInfo.DieAttributes.AttributeValue.DwarfAttribute;
                    if (number == null)
                        throw new Exception("Directory index is not a number");
                    result[i].DirectoryIndex = (int)number.Value;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Parses the pre-version-5 layout: NUL-terminated directory strings, then file entries made of
    /// a name, a directory index, a modification time and a length, each list ended by an empty
    /// string.
    /// </summary>
    private static DwarfLineTable ReadLegacyFileTable(ElfBase.ElfSectionStream _in, string DebugFileDirectory, string primaryFileName)
    {
        // Slot 0 is the compilation directory itself, so the 1-based directory indices of the
        // encoded table line up with list positions.
        List<string> dirs = new List<string> { DebugFileDirectory };
        while (true)
        {
            string dir = _in.ReadNullTerminatedString();
            if (string.IsNullOrEmpty(dir))
                break;
            dirs.Add(CompilationUnit.CombinePath(DebugFileDirectory, dir));
        }

        List<FileNameEntry> fileEntries = new List<FileNameEntry>();
        // The primary source file occupies index 0, so encoded file entries start at index 1,
        // matching the 1-based file register of these DWARF versions.
        fileEntries.Add(new FileNameEntry { DirectoryIndex = 0, Name = primaryFileName });

        while (true)
        {
            string name = _in.ReadNullTerminatedString();
            if (string.IsNullOrEmpty(name))
                break;

            uint dirIndex = _in.ReadULEB128();
            // Modification time and file length are read only to advance the stream.
            _in.ReadULEB128();
            _in.ReadULEB128();
            fileEntries.Add(new FileNameEntry { DirectoryIndex = (int)dirIndex, Name = name });
        }

        return new DwarfLineTable(dirs.ToArray(), fileEntries.ToArray());
    }

    private static DwarfLineTable ReadFileTableV5(ElfBase.ElfSectionStream _in, string DebugFileDirectory, DwarfReader isHex, DebugInfo dwarfParser)
    {
        // Directories use the same entry-format encoding as files; only their DW_LNCT_path value
        // is kept, and a directory without one throws.
        FileNameEntry[] dirEntries = ReadFileEntries(_in, isHex, dwarfParser);
        for (int i = 0; i < dirEntries.Length; i++)
        {
            string dir = dirEntries[i].Name;
            if (string.IsNullOrEmpty(dir))
                throw new Exception("Unspecified path for directory #" + i.ToString());
            dirEntries[i].Name = CompilationUnit.CombinePath(DebugFileDirectory, dir);
        }

        FileNameEntry[] fileEntries = ReadFileEntries(_in, isHex, dwarfParser);
        return new DwarfLineTable(DataExtensions.ArraySelect<FileNameEntry, string>(dirEntries, entry => entry.Name), fileEntries);
    }

    /// <summary>
    /// Reads a count byte followed by that many pairs of ULEB128 content type and form code; the
    /// form code is truncated to a byte.
    /// </summary>
    private static EntryFormat[] ReadEntryFormats(ElfBase.ElfSectionStream _in)
    {
        EntryFormat[] formats = new EntryFormat[_in.ReadByte()];
        for (int i = 0; i < formats.Length; i++)
        {
            formats[i] = new EntryFormat
            {
                ContentType = (DwarfConstants.dwarf_file_table_content_type)(int)_in.ReadULEB128(),
                Form = (DwarfConstants.dwarf_form)(byte)_in.ReadULEB128()
            };
        }

        return formats;
    }

    /// <summary>
    /// Parses the line program header at debug_line_offset and returns its file table; the stream
    /// is left at the first opcode.
    /// </summary>
    internal static DwarfLineTable ReadLineTable(ElfBase.ElfSectionStream _in, ulong debug_line_offset, string DebugFileDirectory, DwarfReader isHex, DebugInfo dwarfParser, string primaryFileName, LineProgram debugContext = null)
    {
        _in.Seek((long)debug_line_offset, SeekOrigin.Begin);
        bool bigEndian = isHex.IsBigEndian;
        LineProgramHeader header = default(LineProgramHeader);

        byte[] b = new byte[8];

        if (_in.Read(b, 0, 4) != 4)
            throw new IOException("Cannot read DWARF line number program length");
        ByteSwap.ConditionalReverse(bigEndian, b, 0, 4);
        header.UnitLength = BitConverter.ToUInt32(b, 0);
        // A 32-bit length of 0xffffffff marks the 64-bit DWARF format: the real length follows in
        // 8 bytes, and later section offsets are 8 bytes wide.
        if (header.UnitLength == 0xffffffff)
        {
            if (_in.Read(b, 0, 8) != 8)
                throw new IOException("Cannot read DWARF line number program length");
            ByteSwap.ConditionalReverse(bigEndian, b, 0, 8);
            header.UnitLength = BitConverter.ToUInt64(b, 0);
            header.Is64BitFormat = true;
        }

        if (_in.Read(b, 0, 2) != 2)
            throw new IOException("Cannot read DWARF compilation unit version");
        ByteSwap.ConditionalReverse(bigEndian, b, 0, 2);
        header.Version = BitConverter.ToUInt16(b, 0);

        // Version 5 inserts the address size and the segment selector size before header_length.
        if (header.Version >= 5)
        {
            header.AddressSize = (byte)_in.ReadByte();
            header.SegmentSelectorSize = (byte)_in.ReadByte();
        }

        // header_length is 4 or 8 bytes wide, depending on the 64-bit flag set above.
        header.HeaderLength = (uint)DebugInfo.ReadOffset(_in, b, header.Is64BitFormat, bigEndian, "header length");
        header.MinimumInstructionLength = (byte)_in.ReadByte();

        // maximum_operations_per_instruction exists only from version 4 on; earlier headers go
        // straight to default_is_stmt.
        if (header.Version >= 4)
            header.MaximumOperationsPerInstruction = (byte)_in.ReadByte();

        header.DefaultIsStmt = (byte)_in.ReadByte();
        header.LineBase = (sbyte)_in.ReadByte();
        header.LineRange = (byte)_in.ReadByte();
        header.OpcodeBase = (byte)_in.ReadByte();

        // The header lists operand counts for standard opcodes 1 through OpcodeBase-1, for example
        // 12 ULEB128 values when OpcodeBase is 13. They are always read to keep the stream
        // aligned, but they are stored only when a LineProgram is supplied, where the interpreter
        // uses them to skip opcodes it doesn't know.
        for (int i = 1; i <= header.OpcodeBase - 1; i++)
        {
            uint opcodeLength = _in.ReadULEB128();
            if (debugContext != null)
                debugContext.StandardOpcodeLengths?.Add((byte)opcodeLength);
        }

        DwarfLineTable table;
        if (header.Version >= 5)
            table = ReadFileTableV5(_in, DebugFileDirectory, isHex, dwarfParser);
        else
            table = ReadLegacyFileTable(_in, DebugFileDirectory, primaryFileName);

        // ProgramStart is the stream position right after the file tables, where RunStateMachine
        // begins decoding.
        if (debugContext != null)
        {
            debugContext.Header = header;
            debugContext.FileTable = table;
            debugContext.UnitOffset = (long)debug_line_offset;
            debugContext.ProgramStart = _in.Position;
        }

        return table;
    }

    /// <summary>
    /// Maps each file entry to an id in the project's source table, or to -1 when the file can't be
    /// placed. Files whose index is true in requiredLoadedHeaders get sourceLoadFlags set. Returns
    /// null when either array is missing.
    /// </summary>
    internal int[] MapFileIndices(SourceFileTable Project, bool[] requiredLoadedHeaders, int sourceLoadFlags)
    {
        if (directories == null || files == null)
            return null;

        // Directory ids are resolved once per directory, so files that share a directory reuse
        // them.
        int[] directoryIds = new int[directories.Length];
        for (int i = 0; i < directories.Length; i++)
            directoryIds[i] = Project.GetDirectoryId(PathUtil2.NormalizePath(directories[i]), true);

        int[] projectFileIndexes = new int[files.Length];

        for (int rfni = 0; rfni < files.Length; rfni++)
        {
            // GetValueOrDefault(-1) turns a failed directory lookup, such as the -1 left by a
            // version 5 entry without a directory index, into -1.
            int diri = DataExtensions.TryGet2(directoryIds, files[rfni].DirectoryIndex).GetValueOrDefault(-1);
            int fileId;

            if (diri >= 0)
                fileId = Project.GetFileId(diri, files[rfni].Name, true);
            else // needed for System header files
            {
                // Without a usable directory, the name is split at its last slash or backslash:
                // "/usr/include/stdio.h" gives directory "/usr/include" and file "stdio.h". A name
                // with no separator, or a null name, maps to -1.
                int lastSlash = files[rfni].Name?.LastIndexOfAny(new char[] { '\\', '/' }) ?? -1;
                if (lastSlash == -1)
                    fileId = -1;
                else
                {
                    diri = Project.GetDirectoryId(PathUtil2.NormalizePath(files[rfni].Name.Substring(0, lastSlash)), true);
                    fileId = Project.GetFileId(diri, files[rfni].Name.Substring(lastSlash + 1), true);
                }
            }

            projectFileIndexes[rfni] = fileId;
            // requiredLoadedHeaders may be shorter than the file table; indices past its end are
            // not flagged.
            if (fileId >= 0 && requiredLoadedHeaders != null && rfni < requiredLoadedHeaders.Length && requiredLoadedHeaders[rfni])
                Project.SetFlags(fileId, sourceLoadFlags);
        }

        return projectFileIndexes;
    }

    /// <summary>
    /// One pair of content type and form from an entry-format description, telling how to decode
    /// one field of every entry.
    /// </summary>
    private struct EntryFormat
    {
        public DwarfConstants.dwarf_file_table_content_type ContentType;
        public DwarfConstants.dwarf_form Form;
    }
}
