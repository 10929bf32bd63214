/// <summary>
/// Rates tree nodes against a filter, with a show-all switch and a FilterChanged event.
/// </summary>
public interface IFilterable<TCommonBase> where TCommonBase : class, ITreeItem
{
    FilterResult ApplyFilterToNode(TCommonBase node);
    bool ShowAllNodes { get; }
    event System.EventHandler FilterChanged;
}
