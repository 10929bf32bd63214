/// <summary>
/// A program header (segment) of an ELF file. Only the two listed types are registered as
/// concrete forms of this contract: the 32-bit and the 64-bit layout.
/// </summary>
[Subtypes(typeof(ELFProgramHeader32), typeof(ELFProgramHeader64))]
public interface IELFProgramHeader
{
	uint Type { get; set; }
	uint Flags { get; set; }
	ulong Offset { get; set; }
	ulong VirtualAddress { get; set; }
	ulong PhysicalAddress { get; set; }
	ulong FileSize { get; set; }
	ulong MemorySize { get; set; }
	ulong Alignment { get; set; }
	/// <summary>
	/// Returns a separate header so edits to the copy leave this one unchanged.
	/// </summary>
	IELFProgramHeader Duplicate();
}
