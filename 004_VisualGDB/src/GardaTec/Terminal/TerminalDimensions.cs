namespace GardaTec.Terminal
{
	/// <summary>
	/// The size of a terminal in characters.
	/// </summary>
	public struct TerminalDimensions
	{
		public int Columns;
		public int Rows;

		public TerminalDimensions(int columns, int rows)
		{
			Columns = columns;
			Rows = rows;
		}
	}
}
