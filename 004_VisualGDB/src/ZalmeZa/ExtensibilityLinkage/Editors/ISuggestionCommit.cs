using ZalmeZa.Editor.Coordinates;

namespace ZalmeZa.ExtensibilityLinkage.Editors
{
    /// <summary>
    /// A completion entry that commits itself (a code snippet): the committer hands it the commit
    /// and the range of the word it completes instead of inserting its text.
    /// </summary>
    public interface ISuggestionCommit
    {
        void Commit(CompletionSession2 session, SourceRange range);
    }
}
