using System.Collections.Generic;

namespace CppEngine.Statements
{
    /// <summary>
    /// A statement read by the StatementReader: its first and last token, the statements nested
    /// in it, and the formatting that places it.
    /// </summary>
    public abstract class SyntaxNode
    {
        public abstract LexerExtensions.TokenInfo FirstToken { get; }

        public abstract LexerExtensions.TokenInfo LastToken { get; }

        /// <summary>
        /// True for a statement that the input ended inside of.
        /// </summary>
        public virtual bool IsUnterminated
        {
            get { return false; }
        }

        public abstract IEnumerable<SyntaxNode> EnumerateChildren();

        /// <summary>
        /// A statement that begins its own line is indented to its level; one that shares a line
        /// with the code before it stays where it is.
        /// </summary>
        public virtual void Format(StatementFormattingSettings settings, int indentation, EditBuffer buffer)
        {
            if (FirstToken.IsFirstToken)
                buffer.MoveToLineStart(FirstToken, indentation);
        }
    }
}
