/// <summary>
/// An editor view that maps per-line colours of its document (search results and the like) onto
/// the lines it shows, for the marks on its scroll bar.
/// </summary>
public interface ScrollBarColorSource
{
	LogicalModel<TEnum> CreateColorMap<TEnum>(IHighlighter<TEnum> colors) where TEnum : struct, System.Enum;
}
