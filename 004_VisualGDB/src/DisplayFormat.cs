using System;

/// <summary>
/// What the global symbol index holds for a file; a search request names the parts it wants. The
/// values stay below bit 30, which CppSession.ParseWithOptions uses to mark an alternate name.
/// </summary>
[Flags]
public enum DisplayFormat
{
	Default = 0,
	SymbolDefinitions = 0x1,
	SymbolReferences = 0x2,
	InheritanceTree = 0x4,
	OverrideTree = 0x8,
	DataUses = 0x10,
	CallTree = 0x20,
	FunctionPointerAssignments = 0x40,
	TypeLifecycle = 0x80,
	TypeLifecycleExtended = 0x100,
	IndirectTypeInstances = 0x200,
	/// <summary>
	/// Everything the index holds (the default of CppSession.SymbolInfo.ToSearchRequest).
	/// </summary>
	c = 0x3FF,
}
