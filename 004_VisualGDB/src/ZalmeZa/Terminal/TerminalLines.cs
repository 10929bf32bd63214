namespace ZalmeZa.Terminal
{
	/// <summary>
	/// Terminal text cut into blocks: each block is one logical line, i.e. the screen lines that
	/// wrapped into each other.
	/// </summary>
	public class TerminalLines
	{
		public readonly TextBlock2[] Blocks;

		public TerminalLines(TextBlock2[] blocks)
		{
			Blocks = blocks;
		}

		public class TextBlock2
		{
			public readonly int FirstLine;
			public readonly string[] Lines;

			public TextBlock2(int firstLine, string[] lines)
			{
				FirstLine = firstLine;
				Lines = lines;
			}
		}
	}
}
