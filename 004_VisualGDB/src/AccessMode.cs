/// <summary>
/// The low nibble of an AccessFlagSet whose flag f is set: how a symbol occurrence uses the symbol.
/// </summary>
public enum AccessMode
{
	/// <summary>
	/// The occurrence defines the symbol (CppSession.SymbolInfo.IsDefinition).
	/// </summary>
	a = 0,
	Read = 1,
	Write = 2,
	Instance = 3,
	Pointer = 4,
	SmartPointer = 5,
	HeapAlloc = 6,
	HeapFree = 7,
	StackInstance = 8,
}
