/// <summary>
/// Plain value type grouping three strings: a path, a label and a key.
/// </summary>
public struct FileEntry2
{
    public string Path;
    public string Label;
    public string Key;
}
