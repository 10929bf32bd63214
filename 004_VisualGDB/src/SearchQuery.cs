/// <summary>
/// A text search in a log document: the text, whether case is ignored and the direction.
/// </summary>
public class SearchQuery
{
	public readonly string Text;
	public readonly bool CaseInsensitive;
	public readonly bool Backward;

	public SearchQuery(string text, bool caseInsensitive, bool backward)
	{
		Text = text;
		CaseInsensitive = caseInsensitive;
		Backward = backward;
	}

	/// <summary>
	/// Where the text first occurs in the line at or after <paramref name="start"/>, or -1.
	/// </summary>
	public int Match(string line, int start = 0)
	{
		if (string.IsNullOrEmpty(Text) || line == null || start > line.Length)
			return -1;
		return line.IndexOf(Text, start, CaseInsensitive ? System.StringComparison.OrdinalIgnoreCase : System.StringComparison.Ordinal);
	}
}
