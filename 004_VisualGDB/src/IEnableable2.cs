/// <summary>
/// Extends InsertInfo with a read-only flag telling whether the item is enabled.
/// </summary>
public interface IEnableable2 : InsertInfo
{
    bool IsEnabled { get; }
}
