namespace VisualGDBExtensibility
{
	/// <summary>
	/// The memory that IDebugSession.GetMemoryRegion is asked about: Size bytes at Address.
	/// </summary>
	public struct MemoryRequest
	{
		public ulong Address;
		public int Size;
	}
}
