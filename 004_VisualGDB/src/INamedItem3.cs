/// <summary>
/// Exposes a single read-only string Name for a named item.
/// </summary>
public interface INamedItem3
{
    string Name { get; }
}
