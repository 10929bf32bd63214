/// <summary>
/// A piece of text in a line of an editor view, drawn with the colour of its token type.
/// </summary>
public interface TextElement : TokenMark
{
	string Text { get; }

	IColorMappable TokenType { get; }

	TextFragmentFlags Flags { get; }
}
