/// <summary>
/// The fixed fields of a line-number program header in .debug_line (DWARF 2 to 5).
/// </summary>
public struct LineProgramHeader
{
	/// <summary>
	/// The length of the program after the length field itself.
	/// </summary>
	public ulong UnitLength;
	/// <summary>
	/// The program uses the 64-bit DWARF format (8-byte offsets, 12-byte length field).
	/// </summary>
	public bool Is64BitFormat;
	public ushort Version;
	public byte AddressSize;
	public byte SegmentSelectorSize;
	public uint HeaderLength;
	public byte MinimumInstructionLength;
	public byte MaximumOperationsPerInstruction;
	public byte DefaultIsStmt;
	public sbyte LineBase;
	public byte LineRange;
	public byte OpcodeBase;
}
