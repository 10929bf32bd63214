using System.Collections.Generic;
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;

namespace ZalmeZa.ExtensibilityLinkage.Editors
{
    /// <summary>
    /// One commit of a completion list entry: the editor it goes into, the selected entry and the
    /// character that committed it. An editor that commits from its own completion list (016's
    /// CharacterInputEditor) derives from it: it types characters and expands snippets its own way.
    /// </summary>
    public class CompletionSession2
    {
        public readonly EditorView TextBuffer;
        public readonly ILimitBase CurrentBlock;
        public readonly char CommitChar;

        /// <summary>
        /// Where completion started, and what was typed since (a commit from a completion list).
        /// </summary>
        public readonly SourceCoordinates Anchor;
        public readonly string TypedText;

        /// <summary>
        /// Set when the commit came from the Tab key.
        /// </summary>
        public bool CommitByTab;

        /// <summary>
        /// The text the commit put into the editor.
        /// </summary>
        public string LastCommitStringUsed;

        public CompletionSession2(EditorView textBuffer, ILimitBase currentBlock, char commitChar)
        {
            TextBuffer = textBuffer;
            CurrentBlock = currentBlock;
            CommitChar = commitChar;
        }

        /// <summary>
        /// A commit from a completion list: the entry at selectedIndex of the list's suggestions
        /// (none when selected is false), committed by commitChar (0: by a command) into textBuffer, where
        /// completion started at anchor and typedText was typed since.
        /// </summary>
        public CompletionSession2(IList<ILimitBase> suggestions, EditorView textBuffer, SourceCoordinates anchor, string typedText, int selectedIndex, bool selected, char commitChar)
            : this(textBuffer, selected ? suggestions?.TryGet(selectedIndex) : null, commitChar)
        {
            Anchor = anchor;
            TypedText = typedText;
        }

        /// <summary>
        /// The character that committed the entry.
        /// </summary>
        public char InitialTriggerCharacter => CommitChar;

        /// <summary>
        /// The commit's text for an editor that inserts it itself: what the commit put into the
        /// editor, or else the selected entry's text.
        /// </summary>
        public string TextToInsert => LastCommitStringUsed ?? CurrentBlock?.Text;

        /// <summary>
        /// Types ch at the caret after the committed text and moves the caret past it.
        /// </summary>
        public void HandledText(char ch)
        {
            var caret = TextBuffer.Coordinates;
            TextBuffer.ReplaceTextInRange(new SourceRange(caret, caret), ch.ToString());
            TextBuffer.Coordinates = caret.WithCharOffset(caret.CharOffset + 1);
        }

        /// <summary>
        /// Types ch as if the user typed it; an editor that runs its own typing commands overrides
        /// it.
        /// </summary>
        public virtual void TypeCharacter(char ch) => HandledText(ch);

        /// <summary>
        /// Expands the snippet over extent (the typed shortcut); with insert, the expansion waits
        /// for the next Tab. Only an editor that knows its snippets can expand them.
        /// </summary>
        public virtual void ApplyExpansion(object snippet, SourceRange extent, bool insert)
        {
            throw new System.NotSupportedException("This editor does not expand snippets");
        }

        /// <summary>
        /// A snippet entry commits itself through here (ISuggestionCommit).
        /// </summary>
        public void InsertSnippet(object snippet, SourceRange extent, bool waitForTab) => ApplyExpansion(snippet, extent, waitForTab);
    }
}
