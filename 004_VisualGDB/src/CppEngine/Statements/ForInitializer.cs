namespace CppEngine.Statements
{
    /// <summary>
    /// The empty expression before a ';' that stands alone, as the body in 'for(...);'.
    /// </summary>
    public class ForInitializer : Expression
    {
        public ForInitializer()
            : base(default(LexerExtensions.TokenInfo), default(LexerExtensions.TokenInfo))
        {
        }
    }
}
