public enum BraceKind
{
    None = 0,
    Opening = 1,
    Closing = 2,
}
