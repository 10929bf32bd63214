/// <summary>
/// A glyph shown inline in a line of an editor view (an icon among the text), drawn in the
/// colour of its token type with space left and right of it. It takes no characters.
/// </summary>
public class TagMark : TokenMark
{
	public TagMark(object glyph, IColorMappable color, int leftMargin, int rightMargin)
	{
		Glyph = glyph;
		Color = color;
		LeftMargin = leftMargin;
		RightMargin = rightMargin;
	}

	/// <summary>
	/// A mark of the given kind with no space around it.
	/// </summary>
	public TagMark(object glyph, TagMarkKind kind, IColorMappable color)
		: this(glyph, color, 0, 0)
	{
		Kind = kind;
	}

	public TagMarkKind Kind { get; }

	/// <summary>
	/// The glyph's enum value, looked up in the glyph library.
	/// </summary>
	public object Glyph { get; }

	public IColorMappable Color { get; }

	public int LeftMargin { get; }

	public int RightMargin { get; }

	public int Length => 0;

	public IPresenterHolder ExtensionData { get; set; }
}
