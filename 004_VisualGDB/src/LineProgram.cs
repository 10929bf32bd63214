using System.Collections.Generic;

/// <summary>
/// One line-number program of .debug_line: its header and file table as DwarfLineTable.ReadLineTable
/// reads them, the files that DW_LNE_define_file adds while it runs, and the rows it produced when
/// they were kept.
/// </summary>
public class LineProgram
{
	public LineProgramHeader Header;
	public DwarfLineTable FileTable;
	/// <summary>
	/// Offset of the program's length field in .debug_line.
	/// </summary>
	public long UnitOffset;
	/// <summary>
	/// Offset of the first opcode in .debug_line.
	/// </summary>
	public long ProgramStart;
	/// <summary>
	/// The operand counts of the standard opcodes 1 .. OpcodeBase-1, in order.
	/// </summary>
	public List<byte> StandardOpcodeLengths = new List<byte>();
	/// <summary>
	/// Files added by DW_LNE_define_file; they follow the header's files in numbering.
	/// </summary>
	public List<LineInfoDecoder.FileDescriptor> DefinedFiles;
	/// <summary>
	/// The rows of the program, ordered by address, when they were kept (lines counted from 0).
	/// </summary>
	public LineInfoDecoder.LineEntry[] Lines;

	/// <summary>
	/// Offset just past the program in .debug_line.
	/// </summary>
	public long End => UnitOffset + (long)Header.UnitLength + (Header.Is64BitFormat ? 12 : 4);

	/// <summary>
	/// The full path of a file by the number the program's rows use; null for a number that names
	/// no file.
	/// </summary>
	public string GetFilePath(int index)
	{
		int headerFiles = FileTable?.FileCount ?? 0;
		if (index < headerFiles)
			return FileTable.GetFilePath(index);
		if (DefinedFiles == null || index - headerFiles >= DefinedFiles.Count)
			return null;
		var file = DefinedFiles[index - headerFiles];
		return FileTable.JoinPath((int)file.DirectoryIndex, file.Name);
	}
}
