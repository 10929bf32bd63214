namespace GardaTec.Debugging.ToolWindows
{
	/// <summary>
	/// The values of a key-value tree that the debugger views show.
	/// </summary>
	public static class KeyValueSyntaxTreeStructures
	{
		/// <summary>
		/// A value that is a block of bytes (a buffer captured from the target).
		/// </summary>
		public class BinaryValue
		{
			public readonly byte[] Bytes;

			public BinaryValue(byte[] bytes)
			{
				Bytes = bytes;
			}
		}
	}
}
