namespace CppEngine.Statements
{
    /// <summary>
    /// A template parameter or argument list, '&lt; ... &gt;'.
    /// </summary>
    public class TemplateArgumentNode : ExpressionNode
    {
        public TemplateArgumentNode(LexerExtensions.TokenInfo opening, LexerExtensions.TokenInfo closing, ExpressionList inner)
            : base(opening, closing, inner)
        {
        }
    }
}
