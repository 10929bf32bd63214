using MeldeTia.Tools;
using ZalmeZa.ELFParser;
using System;
using System.Collections.Generic;
using System.IO;

public class DwarfLineTable
{
    private readonly string[] directories;
    private readonly FileNameEntry[] files;

    internal DwarfLineTable(string[] directories, FileNameEntry[] files)
    {
        this.directories = directories;
        this.files = files;
    }

    public string GetFilePath(int index)
    {
        FileNameEntry entry = files == null ? default(FileNameEntry) : DataExtensions.TryGet(files, index);
        if (entry.b == null)
            return null;

        string directory = directories == null ? null : DataExtensions.TryGet(directories, entry.a);
        return CompilationUnit.x1(directory, entry.b);
    }

    internal string JoinPath(int directoryIndex, string fileName)
    {
        FileNameEntry entry = new FileNameEntry(directoryIndex, fileName);
        string directory = directories == null ? null : DataExtensions.TryGet(directories, entry.a);
        return CompilationUnit.x1(directory, entry.b);
    }

    public int FileCount => files?.Length ?? 0;

    private static FileNameEntry[] ReadFileEntries(ElfBase.ElfSectionStream _in, DwarfReader isHex, DebugInfo dwarfParser)
    {
        EntryFormat[] formats = ReadEntryFormats(_in);
        byte[] b = new byte[8];
        uint count = _in.ReadULEB128();
        if (count > _in.Length - _in.Position)
            throw new IOException("Invalid DWARF file entry count");
        FileNameEntry[] result = new FileNameEntry[(int)count];

        for (int i = 0; i < (int)count; i++)
        {
            result[i].a = -1;
            foreach (EntryFormat format in formats)
            {
                bool isPathOrIndex = format.ContentType == DwarfConstants.dwarf_file_table_content_type.DW_LNCT_path || format.ContentType == DwarfConstants.dwarf_file_table_content_type.DW_LNCT_directory_index;
                DebugInfo.DieAttributes.AttributeValue value = dwarfParser.s(_in, default(AbbreviationTable.AttributeSpec), format.Form, b, !isPathOrIndex);

                if (format.ContentType == DwarfConstants.dwarf_file_table_content_type.DW_LNCT_path)
                {
                    DebugInfo.DieAttributes.AttributeValue.StringFormValue str = value as DebugInfo.DieAttributes.AttributeValue.StringFormValue;
                    if (str == null)
                        throw new Exception("Directory name is not a string");
                    result[i].b = str.b_2_2_2(isHex);
                }
                else if (format.ContentType == DwarfConstants.dwarf_file_table_content_type.DW_LNCT_directory_index)
                {
                    DebugInfo.DieAttributes.AttributeValue.DwarfAttribute number = value as DebugInfo.DieAttributes.AttributeValue.DwarfAttribute;
                    if (number == null)
                        throw new Exception("Directory index is not a number");
                    result[i].a = (int)number.c_2_2_2();
                }
            }
        }

        return result;
    }

    private static DwarfLineTable ReadLegacyFileTable(ElfBase.ElfSectionStream _in, string DebugFileDirectory, string primaryFileName)
    {
        List<string> dirs = new List<string> { DebugFileDirectory };
        while (true)
        {
            string dir = _in.ReadNullTerminatedString();
            if (string.IsNullOrEmpty(dir))
                break;
            dirs.Add(CompilationUnit.x1(DebugFileDirectory, dir));
        }

        List<FileNameEntry> fileEntries = new List<FileNameEntry>();
        fileEntries.Add(new FileNameEntry { a = 0, b = primaryFileName });

        while (true)
        {
            string name = _in.ReadNullTerminatedString();
            if (string.IsNullOrEmpty(name))
                break;

            uint dirIndex = _in.ReadULEB128();
            _in.ReadULEB128();
            _in.ReadULEB128();
            fileEntries.Add(new FileNameEntry { a = (int)dirIndex, b = name });
        }

        return new DwarfLineTable(dirs.ToArray(), fileEntries.ToArray());
    }

    private static DwarfLineTable ReadFileTableV5(ElfBase.ElfSectionStream _in, string DebugFileDirectory, DwarfReader isHex, DebugInfo dwarfParser)
    {
        FileNameEntry[] dirEntries = ReadFileEntries(_in, isHex, dwarfParser);
        for (int i = 0; i < dirEntries.Length; i++)
        {
            string dir = dirEntries[i].b;
            if (string.IsNullOrEmpty(dir))
                throw new Exception("Unspecified path for directory #" + i.ToString());
            dirEntries[i].b = CompilationUnit.x1(DebugFileDirectory, dir);
        }

        FileNameEntry[] fileEntries = ReadFileEntries(_in, isHex, dwarfParser);
        return new DwarfLineTable(DataExtensions.ArraySelect<FileNameEntry, string>(dirEntries, entry => entry.b), fileEntries);
    }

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

    internal static DwarfLineTable ReadLineTable(ElfBase.ElfSectionStream _in, ulong debug_line_offset, string DebugFileDirectory, DwarfReader isHex, DebugInfo dwarfParser, string primaryFileName, LineProgram debugContext = null)
    {
        _in.Seek((long)debug_line_offset, SeekOrigin.Begin);
        bool bigEndian = ((ElfBase)isHex).IsBigEndian;
        LineProgramHeader header = default(LineProgramHeader);

        byte[] b = new byte[8];

        if (_in.Read(b, 0, 4) != 4)
            throw new IOException("Cannot read DWARF line number program length");
        ByteSwap.ConditionalReverse(bigEndian, b, 0, 4);
        header.h = BitConverter.ToUInt32(b, 0);
        if (header.h == 0xffffffff)
        {
            if (_in.Read(b, 0, 8) != 8)
                throw new IOException("Cannot read DWARF line number program length");
            ByteSwap.ConditionalReverse(bigEndian, b, 0, 8);
            header.h = BitConverter.ToUInt64(b, 0);
            header.a = true;
        }

        if (_in.Read(b, 0, 2) != 2)
            throw new IOException("Cannot read DWARF compilation unit version");
        ByteSwap.ConditionalReverse(bigEndian, b, 0, 2);
        header.e = BitConverter.ToUInt16(b, 0);

        if (header.e >= 5)
        {
            header.k = (byte)_in.ReadByte();
            header.f = (byte)_in.ReadByte();
        }

        header.d = (uint)DebugInfo.u(_in, b, header.a, bigEndian, "header length");
        header.b = (byte)_in.ReadByte();

        if (header.e >= 4)
            header.g = (byte)_in.ReadByte();

        header.c = (byte)_in.ReadByte();
        header.l = (sbyte)_in.ReadByte();
        header.j = (byte)_in.ReadByte();
        header.i = (byte)_in.ReadByte();

        for (int i = 1; i <= header.i - 1; i++)
        {
            uint opcodeLength = _in.ReadULEB128();
            if (debugContext != null)
                debugContext.c?.Add((byte)opcodeLength);
        }

        DwarfLineTable table;
        if (header.e >= 5)
            table = ReadFileTableV5(_in, DebugFileDirectory, isHex, dwarfParser);
        else
            table = ReadLegacyFileTable(_in, DebugFileDirectory, primaryFileName);

        if (debugContext != null)
        {
            debugContext.g = header;
            debugContext.h = table;
            debugContext.k = (long)debug_line_offset;
            debugContext.a = _in.Position;
        }

        return table;
    }

    internal int[] MapFileIndices(SourceFileTable Project, bool[] requiredLoadedHeaders, int sourceLoadFlags)
    {
        if (directories == null || files == null)
            return null;

        int[] directoryIds = new int[directories.Length];
        for (int i = 0; i < directories.Length; i++)
            directoryIds[i] = Project.k(PathUtil.e(directories[i]), true);

        int[] projectFileIndexes = new int[files.Length];

        for (int rfni = 0; rfni < files.Length; rfni++)
        {
            int diri = DataExtensions.TryGet2(directoryIds, files[rfni].a).GetValueOrDefault(-1);
            int fileId;

            if (diri >= 0)
                fileId = Project.e(diri, files[rfni].b, true);
            else // needed for System header files
            {
                int lastSlash = files[rfni].b?.LastIndexOfAny(new char[] { '\\', '/' }) ?? -1;
                if (lastSlash == -1)
                    fileId = -1;
                else
                {
                    diri = Project.k(PathUtil2.NormalizePath(files[rfni].b.Substring(0, lastSlash)), true);
                    fileId = Project.e(diri, files[rfni].b.Substring(lastSlash + 1), true);
                }
            }

            projectFileIndexes[rfni] = fileId;
            if (fileId >= 0 && requiredLoadedHeaders != null && rfni < requiredLoadedHeaders.Length && requiredLoadedHeaders[rfni])
                Project.t(fileId, sourceLoadFlags);
        }

        return projectFileIndexes;
    }

    private struct EntryFormat
    {
        public DwarfConstants.dwarf_file_table_content_type ContentType;
        public DwarfConstants.dwarf_form Form;
    }
}
