/*
 * Wraps an advanced filter as a Live Watch filter request: the raw filter text is kept as the
 * request's Filter, and every string match is delegated to the wrapped filter.
 */
using Dravidor.GUI.Portable.Filters;
using VisualGDBExtensibility.LiveWatch;

public class AdvancedFilterRequest : VisualGDBExtensibility.LiveWatch.LiveWatchFilterRequest
{
	private AdvancedFilterControllerBase.IAdvancedFilter m_Filter;

	public AdvancedFilterRequest(AdvancedFilterControllerBase.IAdvancedFilter filter, string filterText)
	{
		m_Filter = filter;
		Filter = filterText;
	}

	public override bool MatchesString(string value)
	{
		return m_Filter.MatchesString(value);
	}
}
