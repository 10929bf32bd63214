namespace BSPEngine
{
	/// <summary>
	/// A memory region of a device, as its BSP lists it.
	/// </summary>
	public class MCUMemory
	{
		public string Name;
		public ulong Address;
		public ulong Size;
		public MCUMemoryFlags Flags;

		public bool ContainsAddress(ulong address) => address >= Address && address < Address + Size;

		public override string ToString()
		{
			return string.Format("{0}: 0x{1:x} + 0x{2:x}", Name, Address, Size);
		}
	}
}
