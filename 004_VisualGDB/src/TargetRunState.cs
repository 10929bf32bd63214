/// <summary>
/// The target that code such as the FLASH patcher is loaded into and run on: its debug session
/// and the direct access to its memory.
/// </summary>
public class TargetRunState
{
	public readonly GdbSession2 Debugger;
	readonly ILegacyMemoryAccessor _Memory;
	/// <summary>
	/// Whether addresses loaded into the PC keep the Thumb bit (bit 0) set.
	/// </summary>
	public readonly bool ThumbBitInPC;

	public TargetRunState(GdbSession2 debugger, ILegacyMemoryAccessor memory, ref bool thumbBitInPC)
	{
		Debugger = debugger;
		_Memory = memory;
		ThumbBitInPC = thumbBitInPC;
	}

	public byte[] ReadMemory(ulong address, int size) => _Memory.ReadMemory3(address, size);

	public void WriteMemory(ulong address, byte[] data) => _Memory.WriteMemory(address, data);
}
