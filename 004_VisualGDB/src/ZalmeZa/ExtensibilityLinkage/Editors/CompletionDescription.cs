namespace ZalmeZa.ExtensibilityLinkage.Editors
{
    /// <summary>
    /// The description shown beside the selected entry of a completion list; each kind of entry
    /// derives its own with the content it shows.
    /// </summary>
    public abstract class CompletionDescription
    {
    }
}
