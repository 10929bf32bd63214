namespace ZalmeZa.Editor.Coordinates
{
	/// <summary>
	/// What Lexer2.GetWordExtents takes as the word at a position.
	/// </summary>
	public enum RangeOptions
	{
		Default,
		Word,
		//The word and a '#' before it
		Preprocessor,
		//The word and the '::'-qualified parts after it
		QualifyNext,
	}
}
