using System;

/// <summary>
/// Which references the engine reports for a symbol (CppSession.FindReferences passes the
/// caller's int as this).
/// </summary>
[Flags]
public enum ReferenceFilter
{
	None = 0,
	Standard = 0x1,
	b = 0x2,
	TypenamesOnly = 0x4,
	Macros = 0x8,
	PreprocessorMacros = 0x10,
	NoExpansion = 0x20,
	IncludeGlobalSymbols = 0x40,
	Default = Standard | Macros,
}
