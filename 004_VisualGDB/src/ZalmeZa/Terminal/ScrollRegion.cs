namespace ZalmeZa.Terminal
{
	/// <summary>
	/// The bottom line (1-based) and right edge of the region in which a program wraps its own
	/// lines by moving the cursor; set only while IsSet.
	/// </summary>
	public struct ScrollRegion
	{
		public bool IsSet;
		public int Bottom;
		public int Right;
	}
}
