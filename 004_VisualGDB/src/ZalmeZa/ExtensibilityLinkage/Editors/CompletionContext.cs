namespace ZalmeZa.ExtensibilityLinkage.Editors
{
    /// <summary>
    /// What a completion list hands an entry when it asks for the entry's description.
    /// </summary>
    public class CompletionContext
    {
        public readonly TextChangeReason Reason;

        public CompletionContext(TextChangeReason reason)
        {
            Reason = reason;
        }
    }
}
