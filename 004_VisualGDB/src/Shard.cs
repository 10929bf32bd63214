/// <summary>
/// A piece of code placed in target memory by the tracing engine.
/// </summary>
public abstract class Shard
{
	public abstract ulong GetBaseLocation();
}
