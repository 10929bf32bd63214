/// <summary>
/// The binding of an ELF symbol, from the high four bits of its info byte.
/// </summary>
public enum SymbolBinding
{
	Local = 0,
	Global = 1,
	Weak = 2,
}
