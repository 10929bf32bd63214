/// <summary>
/// The severity of a diagnostic that a language service's parser reports. The values are those of
/// the editor's own severities (TokenConversions.ToSeverity casts any value it does not list);
/// a note is shown as the editor's hint.
/// </summary>
public enum ParseSeverity
{
	Hint = 0,
	Note = Hint,
	Warning = 1,
	Error = 2,
	Fatal = 3,
}
