/// <summary>
/// Pairs a hierarchy node owner with an unsigned index value.
/// </summary>
public struct ConfigEntry
{
	public HierarchyNodeBase Owner;
	public uint Index;

	public ConfigEntry(HierarchyNodeBase owner, uint index)
	{
		Owner = owner;
		Index = index;
	}
}
