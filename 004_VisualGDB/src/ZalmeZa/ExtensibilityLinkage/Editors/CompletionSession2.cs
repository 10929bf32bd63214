using ZalmeZa.Editor.Coordinates;

namespace ZalmeZa.ExtensibilityLinkage.Editors
{
    /// <summary>
    /// One commit of a completion list entry: the editor it goes into, the selected entry and the
    /// character that committed it.
    /// </summary>
    public class CompletionSession2
    {
        public readonly EditorView TextBuffer;
        public readonly ILimitBase CurrentBlock;
        public readonly char CommitChar;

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
        /// Types ch at the caret after the committed text and moves the caret past it.
        /// </summary>
        public void HandledText(char ch)
        {
            var caret = TextBuffer.Coordinates;
            TextBuffer.ReplaceTextInRange(new SourceRange(caret, caret), ch.ToString());
            TextBuffer.Coordinates = caret.WithCharOffset(caret.CharOffset + 1);
        }
    }
}
