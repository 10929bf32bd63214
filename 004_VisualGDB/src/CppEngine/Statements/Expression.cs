using System;
using System.Collections.Generic;

namespace CppEngine.Statements
{
    /// <summary>
    /// A sequence of tokens inside a statement: a single token rule, a bracketed group, a braced
    /// list, a qualified name or a list of these.
    /// </summary>
    public abstract class Expression
    {
        [Flags]
        public enum ExpressionFlags
        {
            None = 0,
            ExtensionKeywords = 1,
            /// <summary>
            /// 'name:' is read as a label and 'public:' and the like as an access specifier.
            /// </summary>
            Labels = 2,
            Declarations = 4,
            /// <summary>
            /// A ':' outside of brackets and of a '?' ends the expression, as after a case label.
            /// </summary>
            Types = 8,
            /// <summary>
            /// Inside brackets: a '{' always begins a braced list and 'else' does not end the
            /// expression.
            /// </summary>
            NestedExpressions = 16,
            /// <summary>
            /// A '{' always ends the expression.
            /// </summary>
            StopAtBrace = 32,
            AllowQualified = 64,
            /// <summary>
            /// A ':' outside of brackets ends the expression, as after the name in a class head
            /// ('class A final : B').
            /// </summary>
            AllowFinal = 128,
        }

        readonly LexerExtensions.TokenInfo _FirstToken;
        readonly LexerExtensions.TokenInfo _LastToken;

        protected Expression(LexerExtensions.TokenInfo first, LexerExtensions.TokenInfo last)
        {
            _FirstToken = first;
            _LastToken = last;
        }

        public virtual LexerExtensions.TokenInfo FirstToken
        {
            get { return _FirstToken; }
        }

        public virtual LexerExtensions.TokenInfo LastToken
        {
            get { return _LastToken; }
        }

        /// <summary>
        /// A token that begins a continuation line of the statement owner gets one level more than
        /// the statement, unless the existing indentation of such lines is kept.
        /// </summary>
        public virtual void ApplySpacing(SyntaxNode owner, ExpressionNode parent, StatementFormattingSettings settings, int indentation, EditBuffer buffer)
        {
            var first = FirstToken;
            if (first.IsFirstToken && !ReferenceEquals(first.Line, owner.FirstToken.Line) && !settings.Indentation.KeepExistingParameterIndentation)
                buffer.MoveToLineStart(first, indentation + 1);
        }

        /// <summary>
        /// Spaces a sequence of expressions; operators are spaced by their neighbours.
        /// </summary>
        protected static void ApplySpacing(Expression[] items, SyntaxNode owner, ExpressionNode parent, StatementFormattingSettings settings, int indentation, EditBuffer buffer)
        {
            for (int i = 0; i < items.Length; i++)
            {
                var op = items[i] as OperatorSpacingRule;
                if (op != null)
                    op.ApplySpacingAround(owner, parent, settings, indentation, buffer, items, i);
                else
                    items[i].ApplySpacing(owner, parent, settings, indentation, buffer);
            }
        }

        static SpacingRuleBase CreateRule(LexerExtensions.TokenInfo token)
        {
            switch (token.Token.Type)
            {
                case Lexer2.TokenType.Operator:
                    return new OperatorSpacingRule(token);
                case Lexer2.TokenType.Keyword:
                    return new DeclarationSpacingRule(token);
                case Lexer2.TokenType.Identifier:
                case Lexer2.TokenType.PreprocessorMacro:
                    return new NumericLiteralRule(token);
                default:
                    return new TrailingSpacingRule(token);
            }
        }

        static bool IsAccessSpecifier(string text)
        {
            return text == "public" || text == "private" || text == "protected";
        }

        /// <summary>
        /// Reads an expression up to the token that ends it (';', '}', an unmatched ')' or ']',
        /// 'else', a body '{' or, with the flags that ask for it, a ':'), which stays current.
        /// A ';' right away gives an empty expression. Returns null when nothing can be read.
        /// </summary>
        public static Expression Parse(StatementReader reader, ExpressionFlags flags)
        {
            if (reader.IsEnd)
                return null;

            if ((flags & ExpressionFlags.Labels) != 0)
            {
                var label = ParseLabel(reader);
                if (label != null)
                    return label;
            }

            if (reader.CurrentToken.Value == ";")
                return new ForInitializer();

            var items = ParseItems(reader, flags, null);
            if (items == null || items.Count == 0)
                return null;
            if (items.Count == 1)
                return items[0];
            return new ExpressionList(items.ToArray());
        }

        //'name :' becomes a label and 'public :' an access specifier; anything else is left unread
        static Expression ParseLabel(StatementReader reader)
        {
            var first = reader.CurrentToken;
            bool isAccessSpecifier = IsAccessSpecifier(first.Value);
            if (!isAccessSpecifier && first.Token.Type != Lexer2.TokenType.Identifier)
                return null;
            if (first.Value.Length == 0 || char.IsDigit(first.Value[0]))
                return null;

            // The reader reads forward only, so the label is recognized by the token after the
            // name, which must be a ':' on the same line.
            var line = first.Line;
            var rest = first.Line.Text.Substring(first.Token.End).TrimStart(' ', '\t');
            if (!rest.StartsWith(":") || rest.StartsWith("::"))
                return null;
            if (!reader.Advance())
                return null;
            var colon = reader.CurrentToken;
            if (!ReferenceEquals(colon.Line, line) || colon.Value != ":")
                return null;
            reader.Advance();
            if (isAccessSpecifier)
                return new BracketSpacingRule(first, colon);
            return new ParenthesisSpacingRule(first, colon);
        }

        /// <summary>
        /// Reads the items of an expression. With closing set, the items end at that token (which
        /// stays current) and brackets of that kind nest.
        /// </summary>
        internal static List<SpacingRuleBase> ParseItems(StatementReader reader, ExpressionFlags flags, string closing)
        {
            var items = new List<SpacingRuleBase>();
            int pendingConditionals = 0;
            bool nested = (flags & ExpressionFlags.NestedExpressions) != 0;

            while (!reader.IsEnd)
            {
                var token = reader.CurrentToken;
                string text = token.Value;

                if (closing != null && text == closing)
                    break;
                if (text == ";" && closing == ")")
                {
                    // The ';' of a 'for' header keeps the spacing around it.
                    items.Add(new TrailingSpacingRule(token));
                    if (!reader.Advance())
                        break;
                    continue;
                }
                if (text == ";" || text == "}" || text == ")" || text == "]")
                    break;
                if (text == "else" && !nested)
                    break;

                if (text == "{")
                {
                    if ((flags & ExpressionFlags.StopAtBrace) != 0)
                        break;
                    // After an operator, at the start or inside brackets, a brace begins a list
                    // ('= {1, 2}'); after anything else it begins the body of the statement.
                    if (!nested && items.Count != 0 && !(items[items.Count - 1] is OperatorSpacingRule))
                        break;
                    var list = BraceBlock.Parse(default(LexerExtensions.TokenInfo), reader);
                    if (list == null)
                        return null;
                    items.Add(list);
                    continue;
                }

                if (text == "(" || text == "[" || (text == "<" && closing == ">"))
                {
                    var group = ExpressionNode.Parse(reader, text == "<" ? TemplateParseFlags.AlwaysEnclose : TemplateParseFlags.None);
                    if (group == null)
                        return null;
                    items.Add(group);
                    continue;
                }

                if (text == "?")
                    pendingConditionals++;
                else if (text == ":")
                {
                    if (pendingConditionals > 0)
                        pendingConditionals--;
                    else if ((flags & (ExpressionFlags.Types | ExpressionFlags.AllowFinal)) != 0 && closing == null)
                        break;
                }

                items.Add(CreateRule(token));
                if (!reader.Advance())
                    break;
            }

            return GroupScopedNames(items);
        }

        //'a :: b :: c' becomes one scoped name; a leading '::' stands for the global scope
        static List<SpacingRuleBase> GroupScopedNames(List<SpacingRuleBase> items)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (!IsScopeOperator(items[i]))
                    continue;

                int start = i;
                if (i > 0 && (items[i - 1] is NumericLiteralRule || items[i - 1] is DeclarationSpacingRule))
                    start = i - 1;

                int end = i;
                while (end < items.Count && IsScopeOperator(items[end]) && end + 1 < items.Count && !(items[end + 1] is OperatorSpacingRule))
                    end += 2;
                if (end - start < 2)
                    continue;

                var parts = items.GetRange(start, end - start);
                var rest = new Expression[parts.Count - 2];
                for (int j = 0; j < rest.Length; j++)
                    rest[j] = parts[j + 1];
                items.RemoveRange(start, end - start);
                items.Insert(start, new ScopedName(parts[0], rest, parts[parts.Count - 1]));
                i = start;
            }
            return items;
        }

        static bool IsScopeOperator(SpacingRuleBase item)
        {
            return item is OperatorSpacingRule && item.FirstToken.Value == "::";
        }
    }
}
