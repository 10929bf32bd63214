namespace VisualGDBExtensibility
{
	/// <summary>
	/// A region of the target's memory (IDebugSession.GetMemoryRegion); the default (Size 0) means
	/// the session knows of none.
	/// </summary>
	public struct MemoryRange
	{
		public ulong Start;
		public ulong Size;
	}
}
