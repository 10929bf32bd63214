namespace ZalmeZa.Editor.Coordinates
{
	/// <summary>
	/// A move between two positions. With Lines == 0 it shifts the column by Chars; otherwise it
	/// moves down Lines lines and lands on column Chars.
	/// </summary>
	public struct CoordinateDelta
	{
		public int Lines;
		public int Chars;

		public CoordinateDelta(int lines, int chars)
		{
			Lines = lines;
			Chars = chars;
		}

		public override string ToString()
		{
			return string.Format("{0} lines, {1} chars", Lines, Chars);
		}
	}
}
