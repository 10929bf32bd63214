/// <summary>
/// The symbol that a code jump or an AI edit starts from: the engine's entity (its name and kind)
/// and the file where it was found.
/// </summary>
public struct SymbolId
{
	public readonly SymbolInfo Entity;
	/// <summary>
	/// The translation unit that the entity was found in (EditorContext.Handle).
	/// </summary>
	public readonly FileHandle Handle;
	public readonly string FilePath;

	public SymbolId(SymbolInfo entity, FileHandle handle, string filePath)
	{
		Entity = entity;
		Handle = handle;
		FilePath = filePath;
	}

	public SymbolKind Kind => Entity.Kind;
	public string Name => Entity.Name;
}
