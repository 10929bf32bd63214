/// <summary>
/// A quoted source line with the token span found on it (ProjectCodeSense.GetTokenSpans): the
/// zero-based line, the column where the token starts, the line's text without its line break and
/// trailing spaces, and the token's length.
/// </summary>
public struct SourceLine2
{
	public int Line;
	public int Column;
	public string Text;
	public int Length;
}
