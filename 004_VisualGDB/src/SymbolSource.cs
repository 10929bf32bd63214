/// <summary>
/// What a combined symbol index is built from.
/// </summary>
public enum SymbolSource
{
	/// <summary>
	/// One symbol per function or object of the ELF symbol table, with its debug information when
	/// there is some.
	/// </summary>
	ElfSymbols,
	/// <summary>
	/// One symbol per function or variable with an address in the debug information, with its ELF
	/// symbol when there is one.
	/// </summary>
	DefaultSymbolRoot,
}
