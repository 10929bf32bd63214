using System.Collections.Generic;

/// <summary>
/// Reads the address ranges of a DW_AT_ranges value from a range-list section.
/// </summary>
public abstract class RangeReaderBase
{
	protected ElfBase.ElfSectionStream Stream;

	/// <summary>
	/// The ranges of the list at the given offset in the section, with absolute addresses.
	/// </summary>
	public abstract IEnumerable<RangeEntry> ReadRanges(CompilationUnit.CompileUnitHeader header, long offset);
}
