/// <summary>
/// What <see cref="IValueStore{TValue}.Find"/> does when the stored value cannot be read.
/// </summary>
public enum ReadMode
{
    /// <summary>The read must succeed: a failure is thrown to the caller</summary>
    Success,
    /// <summary>A failed read returns the value read or saved last, when there is one</summary>
    LastKnown,
}
