namespace CppEngine.Statements
{
    /// <summary>
    /// An 'else' that the input ends after, kept as the last branch of its if-chain.
    /// </summary>
    public class BareElseStatement : StatementNode
    {
        public BareElseStatement(LexerExtensions.TokenInfo elseToken)
            : base(elseToken, default(LexerExtensions.TokenInfo), null, null)
        {
        }
    }
}
