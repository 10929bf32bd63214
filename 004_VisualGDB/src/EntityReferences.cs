/// <summary>
/// The references that the code-sense engine found to one entity (ProjectCodeSense.GetReferences,
/// GetReferenceLists, SharedResource.FindReferences): the entity, the version of the engine data
/// they were read from, and the reference records.
/// </summary>
public class EntityReferences
{
	public readonly SymbolInfo Entity;
	public readonly uint Version;
	public CppSession.IncludeEntry[] References;

	public EntityReferences(SymbolInfo entity, uint version)
	{
		Entity = entity;
		Version = version;
	}

	/// <summary>
	/// The entity is a preprocessor macro.
	/// </summary>
	public bool IsMacro => Entity.Kind == SymbolKind.h;

	/// <summary>
	/// The entity's name as the engine displays it (with its scope and arguments).
	/// </summary>
	public string UserFriendlyName => Entity.Name;
}
