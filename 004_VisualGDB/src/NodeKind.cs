/// <summary>
/// What a leaf rule of a template script matches: a literal keyword, a string or a type name.
/// </summary>
public enum NodeKind
{
	Keyword,
	String,
	Type,
}
