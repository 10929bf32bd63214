/// <summary>
/// What a TagMark shows: a glyph put among a line's text (the icon before a prompt's technique
/// tag).
/// </summary>
public enum TagMarkKind
{
	Glyph,
}
