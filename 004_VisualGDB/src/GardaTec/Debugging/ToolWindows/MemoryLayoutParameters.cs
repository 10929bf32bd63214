namespace GardaTec.Debugging.ToolWindows
{
	/// <summary>
	/// How a memory view lays out its rows: the bytes in a row and the size of the words they are
	/// shown in.
	/// </summary>
	public class MemoryLayoutParameters
	{
		public readonly int BytesPerRow;
		public readonly int WordSize;

		public MemoryLayoutParameters(int bytesPerRow, int wordSize)
		{
			BytesPerRow = bytesPerRow;
			WordSize = wordSize;
		}
	}
}
