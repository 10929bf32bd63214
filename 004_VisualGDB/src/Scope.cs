/// <summary>
/// Finds the type definitions that ids refer to.
/// </summary>
public abstract class Scope
{
	public abstract Definition FindType(EntityId id);
}
