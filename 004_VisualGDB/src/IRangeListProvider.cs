using System.Collections.Generic;

/// <summary>
/// The address ranges of a unit's DW_AT_ranges value.
/// </summary>
public interface IRangeListProvider
{
	IEnumerable<RangeEntry> GetRanges(CompilationUnit unit, ulong offset);
}
