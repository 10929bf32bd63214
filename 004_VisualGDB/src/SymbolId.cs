/// <summary>
/// The symbol that a code jump or an AI edit starts from: the engine's entity (its name and kind)
/// and the file where it was found.
/// </summary>
public struct SymbolId
{
	public readonly SymbolInfo Entity;
	public readonly string FilePath;

	public SymbolKind Kind => Entity.Kind;
	public string Name => Entity.Name;
}
