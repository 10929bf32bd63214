/// <summary>
/// Where the FDE for the code from StartAddress on is stored in .debug_frame.
/// </summary>
public struct FdeEntry
{
	public readonly ulong StartAddress;
	public readonly long Offset;

	public FdeEntry(ulong startAddress, long offset)
	{
		StartAddress = startAddress;
		Offset = offset;
	}

	public override string ToString() => string.Format("0x{0:x8} @{1}", StartAddress, Offset);
}
