/// <summary>
/// Marks a setting whose value can change after it was presented, so that a view of it is to be
/// refreshed rather than cached.
/// </summary>
public interface INotifyChanged
{
}
