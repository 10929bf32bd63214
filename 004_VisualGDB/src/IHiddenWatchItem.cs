/// <summary>
/// An advanced watch item that can report whether it is hidden.
/// </summary>
public interface IHiddenWatchItem : VisualGDB.Backend.AdvancedAnalysis.IAdvancedWatchItem
{
    bool IsHidden { get; }
}
