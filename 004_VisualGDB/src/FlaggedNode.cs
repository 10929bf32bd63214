/// <summary>
/// A node whose graph shares the dynamic (live) panel of its data set instead of a panel of its
/// own.
/// </summary>
public interface FlaggedNode
{
	bool UsesDynamicPanel { get; }
}
