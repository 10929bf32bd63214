public enum ExpansionCommand
{
    Insert = 0,
    SurroundWith = 1,
    Expand = 2,
    ListSnippets = 3,
}
