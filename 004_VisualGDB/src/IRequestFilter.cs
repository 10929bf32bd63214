/// <summary>
/// Sees each stop before the session reports it; a filter that accepts a stop keeps it from the
/// other listeners.
/// </summary>
public interface IRequestFilter
{
    bool Accepts(ItemEventArgs stop);
}
