/// <summary>
/// Each value is a distinct power of two, so flags combine with bitwise OR and None (zero) means no
/// flag set.
/// </summary>
[System.Flags]
public enum WatchFlags : int
{
    None = 0,
    Hidden = 1,
    Locked = 2,
    Modified = 4,
    Pinned = 8,
    Selected = 16,
    Expanded = 32,
    Dirty = 64,
    Internal = 128,
    Global = 256,
    Temporary = 512,
}
