/// <summary>
/// The access level that the code-sense engine keeps in the top two bits of an entity's id
/// (Document2.EntityIndex.EntityRange.Address). Hidden entities (compiler-generated ones) are left
/// out of the navigation bar.
/// </summary>
public enum EntityAccess : uint
{
	Public = 0,
	Protected = 0x40000000u,
	Private = 0x80000000u,
	Hidden = 0xC0000000u,
}
