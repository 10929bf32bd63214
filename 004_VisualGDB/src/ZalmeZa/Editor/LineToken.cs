namespace ZalmeZa.Editor
{
	/// <summary>
	/// A piece of a line's text, from Start up to End, that a tokenizer found, with the kind it is
	/// coloured as (null: the plain text colour).
	/// </summary>
	public struct LineToken
	{
		public readonly IColorMappable Kind;
		public readonly int Start;
		public readonly int End;
		public readonly string Source;

		public LineToken(IColorMappable kind, int start, int end, string source)
		{
			Kind = kind;
			Start = start;
			End = end;
			Source = source;
		}

		public int Length => End - Start;

		public string GetText(string text) => text.Substring(Start, End - Start);
	}
}
