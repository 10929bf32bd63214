using System;

namespace CppEngine.Statements
{
    /// <summary>
    /// A statement that the parser cannot read; Token is where it stopped.
    /// </summary>
    public class SyntaxException : Exception
    {
        public readonly LexerExtensions.TokenInfo Token;

        public SyntaxException(LexerExtensions.TokenInfo token, string message)
            : base(message)
        {
            Token = token;
        }
    }
}
