namespace ZalmeZa.ExtensibilityLinkage.Editors
{
    /// <summary>
    /// Commits the selected entry of a completion list into the editor.
    /// </summary>
    public interface ICompletionInserter
    {
        /// <summary>
        /// Whether typing c at position of the line text commits the selected entry; null leaves
        /// the decision to the list's default rule.
        /// </summary>
        bool? IsCommitChar(string text, int position, char c);

        /// <summary>
        /// Inserts the session's selected entry; false when this inserter did not handle it.
        /// </summary>
        bool HandleKey(CompletionSession2 session);
    }
}
