/// <summary>
/// A symbol as the code-sense engine reports it from a reference search or a definition lookup:
/// its unique name, kind, the file it stands in and the size class of the item.
/// </summary>
public struct SymbolInfo
{
	public string Name;
	public string FilePath;
	/// <summary>
	/// Where the symbol is defined in FilePath, in bytes (a macro's #define line).
	/// </summary>
	public int Offset;
	public SymbolKind Kind;
	public ItemSize Size;

	public override string ToString()
	{
		return Name;
	}
}
