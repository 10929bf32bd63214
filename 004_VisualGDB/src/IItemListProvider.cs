/// <summary>
/// Supplies a list of log entries on request.
/// </summary>
public interface IItemListProvider
{
    System.Collections.Generic.List<LogEntry2> GetItems();
}
