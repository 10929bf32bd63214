/// <summary>
/// Exposes a single read-only ValueSnapshot through its Value property.
/// </summary>
public interface IValueSource3
{
    ValueSnapshot Value { get; }
}
