namespace CppEngine.Statements
{
    /// <summary>
    /// A bracketed group: '( ... )', '[ ... ]' or a template argument list '&lt; ... &gt;'.
    /// </summary>
    public class ExpressionNode : SpacingRuleBase
    {
        public readonly ExpressionList Inner;

        /// <summary>
        /// inner is null for empty brackets.
        /// </summary>
        public ExpressionNode(LexerExtensions.TokenInfo opening, LexerExtensions.TokenInfo closing, ExpressionList inner)
            : base(opening, closing)
        {
            Inner = inner;
        }

        /// <summary>
        /// Reads the group that begins at the current '(' or '[' (or '&lt;' with AlwaysEnclose)
        /// and moves past its closing bracket. Returns null when the group is not closed.
        /// </summary>
        public static ExpressionNode Parse(StatementReader reader, TemplateParseFlags flags)
        {
            var opening = reader.CurrentToken;
            string closing;
            switch (opening.Value)
            {
                case "(":
                    closing = ")";
                    break;
                case "[":
                    closing = "]";
                    break;
                case "<":
                    if ((flags & TemplateParseFlags.AlwaysEnclose) == 0)
                        throw new SyntaxException(opening, "'<' does not begin a template argument list here");
                    closing = ">";
                    break;
                default:
                    throw new SyntaxException(opening, "Expected a bracket");
            }

            if (!reader.Advance())
                return null;

            var items = ParseItems(reader, ExpressionFlags.NestedExpressions, closing);
            if (items == null || reader.IsEnd || reader.CurrentToken.Value != closing)
                return null;

            var closingToken = reader.CurrentToken;
            reader.Advance();
            var inner = items.Count == 0 ? null : new ExpressionList(items.ToArray());
            if (closing == ">")
                return new TemplateArgumentNode(opening, closingToken, inner);
            return new ExpressionNode(opening, closingToken, inner);
        }

        /// <summary>
        /// The contents are spaced one level deeper; a closing bracket that begins its line
        /// lines up with the continuation lines of the statement.
        /// </summary>
        public override void ApplySpacing(SyntaxNode owner, ExpressionNode parent, StatementFormattingSettings settings, int indentation, EditBuffer buffer)
        {
            base.ApplySpacing(owner, parent, settings, indentation, buffer);
            if (Inner != null)
                Inner.ApplySpacing(owner, this, settings, indentation + 1, buffer);
            if (LastToken.IsFirstToken && !settings.Indentation.KeepExistingParameterIndentation)
                buffer.MoveToLineStart(LastToken, indentation + 1);
        }
    }
}
