namespace CppProjectEngine.BackgroundScanner
{
	/// <summary>
	/// Finds tags of one kind (such as coded tracepoints) in the tokenized lines of a source file
	/// during the background scan.
	/// </summary>
	internal interface ITagScanner
	{
		string Kind { get; }

		TokenDerivedTag[] ScanTags(LexerExtensions.LineTokens[] lines);
	}
}
