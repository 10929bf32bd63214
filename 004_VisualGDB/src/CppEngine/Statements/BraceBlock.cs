using System.Collections.Generic;

namespace CppEngine.Statements
{
    /// <summary>
    /// A braced list: an initializer '{1, 2}', the values of an enum, or a lambda body, whose
    /// statements are read as items separated by ';'.
    /// </summary>
    public class BraceBlock : SpacingRuleBase
    {
        public readonly LexerExtensions.TokenInfo OpeningBrace;
        public readonly LexerExtensions.TokenInfo ClosingBrace;
        public readonly ExpressionList Content;

        /// <summary>
        /// prefix is a token that leads the list (none for a plain list).
        /// </summary>
        public BraceBlock(LexerExtensions.TokenInfo prefix, LexerExtensions.TokenInfo openingBrace, LexerExtensions.TokenInfo closingBrace, ExpressionList content)
            : base(prefix.HasText ? prefix : openingBrace, closingBrace)
        {
            OpeningBrace = openingBrace;
            ClosingBrace = closingBrace;
            Content = content;
        }

        /// <summary>
        /// Reads the list that begins at the current '{' and moves past its '}'. Returns null
        /// when the input ends first.
        /// </summary>
        public static BraceBlock Parse(LexerExtensions.TokenInfo prefix, StatementReader reader)
        {
            var opening = reader.CurrentToken;
            if (opening.Value != "{")
                throw new SyntaxException(opening, "Expected '{'");
            if (!reader.Advance())
                return null;

            var items = new List<SpacingRuleBase>();
            while (!reader.IsEnd && reader.CurrentToken.Value != "}")
            {
                var part = ParseItems(reader, ExpressionFlags.NestedExpressions, "}");
                if (part == null || reader.IsEnd)
                    return null;
                items.AddRange(part);
                if (reader.CurrentToken.Value == ";")
                {
                    items.Add(new OperatorSpacingRule(reader.CurrentToken));
                    reader.Advance();
                }
                else if (reader.CurrentToken.Value != "}")
                    return null;
            }

            if (reader.IsEnd)
                return null;

            var closing = reader.CurrentToken;
            reader.Advance();
            return new BraceBlock(prefix, opening, closing, items.Count == 0 ? null : new ExpressionList(items.ToArray()));
        }

        public override void ApplySpacing(SyntaxNode owner, ExpressionNode parent, StatementFormattingSettings settings, int indentation, EditBuffer buffer)
        {
            Format(owner, settings, parent, indentation, buffer, false, StatementFormattingSettings.NewLineMode.Keep);
        }

        /// <summary>
        /// Places the braces like those of a block and spaces the items; with onePerLine, each
        /// item of a list that spans several lines begins its own line.
        /// </summary>
        public void Format(SyntaxNode owner, StatementFormattingSettings settings, ExpressionNode parent, int indentation, EditBuffer buffer, bool onePerLine, StatementFormattingSettings.NewLineMode newLine)
        {
            StatementBlock.FormatBlockBraces(settings, indentation, buffer, Content == null, OpeningBrace, ClosingBrace, newLine, false);
            if (Content == null)
                return;

            Content.ApplySpacing(owner, parent, settings, indentation, buffer);
            if (onePerLine && !ReferenceEquals(OpeningBrace.Line, ClosingBrace.Line))
            {
                var items = Content.Items;
                buffer.MoveToNewLine(items[0].FirstToken, indentation + 1);
                for (int i = 0; i < items.Length - 1; i++)
                    if (items[i] is OperatorSpacingRule && items[i].FirstToken.Value == ",")
                        buffer.MoveToNewLine(items[i + 1].FirstToken, indentation + 1);
            }
        }
    }
}
