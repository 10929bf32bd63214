/// <summary>
/// Keyed, labelled store whose values can be added, cleared, read as the current one or found by
/// read mode.
/// </summary>
public interface IValueStore<TValue>
{
    string Key { get; }
    string Label { get; }
    void Add(TValue value);
    TValue Current { get; }
    TValue Find(ReadMode mode);
    void Clear();
}
