/*
 * Holds a flat sequence of parsed items as one expression and spaces them in order, so each
 * operator item is spaced by its neighbours.
 */
namespace CppEngine.Statements
{
    public class ExpressionList : Expression
    {
        public readonly SpacingRuleBase[] Items;

        /// <summary>
        /// An empty array leaves both boundary tokens at their default values.
        /// </summary>
        public ExpressionList(SpacingRuleBase[] items)
            : base(items.Length == 0 ? default(LexerExtensions.TokenInfo) : items[0].FirstToken, items.Length == 0 ? default(LexerExtensions.TokenInfo) : items[items.Length - 1].LastToken)
        {
            Items = items;
        }

        public override void ApplySpacing(SyntaxNode owner, ExpressionNode parent, StatementFormattingSettings settings, int indentation, EditBuffer buffer)
        {
            ApplySpacing(Items, owner, parent, settings, indentation, buffer);
        }
    }
}
