/// <summary>
/// The indentation of a source file: the indent size in columns (zero when unknown) and whether
/// tabs are inserted.
/// </summary>
public struct IndentSettings
{
    public readonly int Size;
    public readonly bool UseTabs;

    public IndentSettings(int size, bool useTabs)
    {
        Size = size;
        UseTabs = useTabs;
    }
}
