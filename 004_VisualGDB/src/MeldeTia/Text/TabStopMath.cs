namespace MeldeTia.Text
{
	/// <summary>
	/// Tab stops every tabSize columns.
	/// </summary>
	public static class TabStopMath
	{
		/// <summary>
		/// The number of columns a tab at the given column advances to the next tab stop, e.g. 3 for
		/// column 5 with stops every 4 columns. A tab size below 1 counts as 1.
		/// </summary>
		public static int TabsUntilNextMode(int column, int tabSize)
		{
			if (tabSize < 1)
				return 1;
			return tabSize - column % tabSize;
		}
	}
}
