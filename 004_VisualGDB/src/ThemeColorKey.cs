/// <summary>
/// The marks that a log viewer puts on its scroll bars: lines with an error or a warning message
/// (left bar) and lines holding the searched text (middle bar).
/// </summary>
public enum ThemeColorKey
{
	None,
	Warning,
	Error,
	SearchResult,
}
