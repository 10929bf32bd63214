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
	/// Where the text first occurs in the line, or -1.
	/// </summary>
	public int Match(string line)
	{
		if (string.IsNullOrEmpty(Text) || line == null)
			return -1;
		return line.IndexOf(Text, CaseInsensitive ? System.StringComparison.OrdinalIgnoreCase : System.StringComparison.Ordinal);
	}
}
