using System;

/// <summary>
/// One byte of flags that the engine attaches to a symbol occurrence or an include: the high
/// nibble holds flag bits, the low nibble an AssignmentKind (flag f clear) or an AccessMode (flag
/// f set). SymbolKindExtensions splits it.
/// </summary>
[Flags]
public enum AccessFlagSet : byte
{
	None = 0,
	/// <summary>
	/// The entry is marked (CppSession.IncludeEntry.IsMarked).
	/// </summary>
	b = 0x10,
	/// <summary>
	/// The symbol is a reference, not a declaration (CppSession.SymbolInfo.IsReference).
	/// </summary>
	d = 0x20,
	/// <summary>
	/// The low nibble holds semantic flags (AccessMode) instead of reference flags.
	/// </summary>
	f = 0x40,
}
