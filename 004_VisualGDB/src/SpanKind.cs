/// <summary>
/// The kind of a highlighted span of text.
/// </summary>
public enum SpanKind
{
	Normal,
	Comment,
	Keyword,
	Literal
}
