using System;

/// <summary>
/// A change of the target's FLASH memory: the bytes to write at an address (null bytes put the
/// original contents back). Completed is called once the change is written or has failed.
/// </summary>
public class PatchRequest
{
	public ulong Address;
	public int Length;
	public byte[] Data;
	public EventHandler<PatchCompletedEventArgs> Completed;

	public override string ToString() => string.Format("0x{0:x8} ({1} bytes)", Address, Length);
}
