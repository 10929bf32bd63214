/*
 * Key handlers for committing a completion entry. The base handler treats a space as a commit
 * character and handles no keys. The tab handler commits the session's current entry in one of
 * three ways: through the entry itself, through an overridable per-entry hook, or by replacing the
 * word at the caret with the entry text.
 */
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.ExtensibilityLinkage.Editors;

public class BaseKeyHandler : CompletionProviderBase, ICompletionInserter
{
    public virtual bool? IsCommitChar(string text, int position, char c)
    {
        if (c == ' ')
            return true;
        return null;
    }

    public virtual bool HandleKey(CompletionSession2 session)
    {
        return false;
    }
}

public class TabKeyHandler : BaseKeyHandler
{
    /// <summary>
    /// Hook for derived handlers. Setting processed skips the default word replacement, and also
    /// setting handled reports the commit character as consumed.
    /// </summary>
    protected virtual void ProcessCharacter(CompletionSession2 session, ILimitBase item, ref bool processed, ref bool handled)
    {
    }

    public override bool HandleKey(CompletionSession2 session)
    {
        if (session.CommitChar == '\t')
            session.CommitByTab = true;
        var cb = session.CurrentBlock;
        if (cb == null)
            return false;

        // An entry that commits itself (a snippet) gets the word it completes.
        if (cb is ISuggestionCommit selfCommitting)
        {
            selfCommitting.Commit(session, session.TextBuffer.GetRangeAt(session.TextBuffer.Coordinates, RangeOptions.QualifyNext));
            return true;
        }

        bool processed = false;
        bool handled = false;

        ProcessCharacter(session, cb, ref processed, ref handled);
        if (processed)
        {
            if (handled)
                session.HandledText(session.CommitChar);
        }
        else
        {
            SourceRangeExtensions.ReplaceWordAtCaret(session.TextBuffer, cb.Text, false, false);
            session.LastCommitStringUsed = cb.Text;
        }
        return true;
    }
}
