/// <summary>
/// Node that decides by itself whether it matches a text filter.
/// </summary>
public interface ITextFilterable
{
	FilterResult ApplyTextFilter(string filter);
}
