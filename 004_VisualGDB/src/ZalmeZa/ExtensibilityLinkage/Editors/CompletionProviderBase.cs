namespace ZalmeZa.ExtensibilityLinkage.Editors
{
    /// <summary>
    /// The base of the objects that a completion list is made with and that commit its entries
    /// (ICompletionInserter).
    /// </summary>
    public abstract class CompletionProviderBase
    {
    }
}
