/// <summary>
/// The editor view beside an outline: it collapses the ranges of the outline's unchanged nodes
/// while a filter is set (null shows everything again).
/// </summary>
public interface RowPresenter
{
	void SetCollapseFilter(OutlineFilter filter);
}
