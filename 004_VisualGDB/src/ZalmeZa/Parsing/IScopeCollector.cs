namespace ZalmeZa.Parsing
{
	/// <summary>
	/// Receives the bracket pairs that a parse finds around the caret, for brace highlighting.
	/// </summary>
	public interface IScopeCollector
	{
		void SetResults(ScopeInfo[] scopes);
	}
}
