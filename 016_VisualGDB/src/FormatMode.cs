/// <summary>
/// Why a range is being formatted.
/// </summary>
public enum FormatMode
{
    Selection,
    Snippet,
    AfterPaste,
}
