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

	/// <summary>
	/// An entity was found (a default value names none).
	/// </summary>
	public bool IsValid => Entity.Name != null;

	/// <summary>
	/// The entity has a unique name that a search over other files can find: it is named and is
	/// not of the Medium size class, which searches never report (ReferenceExtensions.ShouldReport).
	/// </summary>
	public bool IsGlobal => Entity.Name != null && (Entity.Size & ItemSize.Maximal) != ItemSize.Medium;
}
