/// <summary>
/// How an editor view stands among the open documents: the current document, another open one, or
/// one whose view was reported inactive.
/// </summary>
public enum SourceStateKind
{
    Current,
    Other,
    Inactive,
}
