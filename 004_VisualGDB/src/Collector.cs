using System;

/// <summary>
/// Sees the code ranges of one unit's functions while it loads, then the unit itself with its
/// DW_AT_ranges value (null when it has none).
/// </summary>
public interface Collector : IDisposable
{
	void AddRange(ulong start, ulong end);

	void Visit(CompilationUnit unit, DebugInfo.DieAttributes.AttributeValue.DwarfAttribute startTag);
}
