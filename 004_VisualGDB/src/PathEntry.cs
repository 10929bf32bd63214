/// <summary>
/// Immutable pair of a path string and its FileDiffEntryType value, both set only by the
/// constructor.
/// </summary>
public struct PathEntry
{
    public readonly string Path;
    public readonly FileDiffEntryType Info;

    public PathEntry(string path, FileDiffEntryType info)
    {
        Path = path;
        Info = info;
    }
}
