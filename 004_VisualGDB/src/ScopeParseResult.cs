public enum ScopeParseResult
{
	Continue,
	/// <summary>
	/// The scope ends with this line.
	/// </summary>
	ScopeEnded,
}
