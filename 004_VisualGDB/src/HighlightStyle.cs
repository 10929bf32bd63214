/// <summary>
/// Which range of an outline block is wanted: the whole block, or only its header.
/// </summary>
public enum HighlightStyle
{
	Default,
	Header,
}
