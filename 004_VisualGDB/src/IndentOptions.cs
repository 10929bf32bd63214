/// <summary>
/// How one level of indentation is written: a tab, or TabSize spaces.
/// </summary>
public class IndentOptions
{
    public readonly int TabSize;
    public readonly bool UseTabs;

    public IndentOptions(int tabSize, bool useTabs)
    {
        TabSize = tabSize;
        UseTabs = useTabs;
    }

    /// <summary>
    /// The text of one indentation level.
    /// </summary>
    public string Prefix => UseTabs ? "\t" : new string(' ', TabSize);
}
