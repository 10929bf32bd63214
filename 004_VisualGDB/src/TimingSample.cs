
/// <summary>
/// Value pair of a 32-bit flag word and a 64-bit tick count.
/// </summary>
public struct TimingSample
{
	public uint Flags;
	public ulong Ticks;
}
