/// <summary>
/// The jump that Relocations.CreateShardVeneers writes in front of a shard, so the shard can be
/// called from anywhere: its address and size in target memory.
/// </summary>
public class ShardVeneer : Shard
{
	public readonly ulong Address;
	public readonly int Size;

	public ShardVeneer(ulong address, int size)
	{
		Address = address;
		Size = size;
	}

	public override ulong GetBaseLocation()
	{
		return Address;
	}
}
