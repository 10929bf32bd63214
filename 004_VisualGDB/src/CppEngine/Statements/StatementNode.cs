/*
 * Represents if-chain branches and while, for, switch and do-while loops, and places them in an
 * edit buffer. ParseBranch and ParseLoop take tokens from a StatementReader and read nested bodies
 * through ParseStatement. They return null, without recording an error, when the input runs out.
 * The public constructor builds a node with an optional else, a keyword, a condition and a body.
 * The private one builds a do loop with its trailing while, condition and terminator, so each node
 * fills only one of these field sets. Format relies on this split: it places the else and keyword,
 * sets spacing around the condition, and indents the body. For a do loop it then places the while
 * part.
 */
using System.Collections.Generic;

namespace CppEngine.Statements
{
    /// <summary>
    /// A control statement: 'if', 'else if', 'else', 'while', 'for', 'switch' or 'do ... while',
    /// with its condition and body.
    /// </summary>
    public class StatementNode : SyntaxNode
    {
        /// <summary>
        /// Tokens that a form does not use stay default(TokenInfo); the code checks HasText to see
        /// whether one was set.
        /// </summary>
        readonly LexerExtensions.TokenInfo _ElseToken;
        readonly LexerExtensions.TokenInfo _Keyword;
        readonly ExpressionNode _Condition;
        readonly SyntaxNode _Body;
        readonly LexerExtensions.TokenInfo _WhileToken;
        readonly ExpressionNode _WhileCondition;
        readonly LexerExtensions.TokenInfo _Terminator;

        /// <summary>
        /// Used for if-chain branches and for while, for and switch loops.
        /// </summary>
        public StatementNode(LexerExtensions.TokenInfo elseToken, LexerExtensions.TokenInfo keyword, ExpressionNode condition, SyntaxNode body)
        {
            _ElseToken = elseToken;
            _Keyword = keyword;
            _Condition = condition;
            _Body = body;
        }

        /// <summary>
        /// Used only for do loops. The condition goes to _WhileCondition, so _Condition stays null
        /// and the do loop's condition is formatted only in the while part of Format.
        /// </summary>
        StatementNode(LexerExtensions.TokenInfo keyword, SyntaxNode body, LexerExtensions.TokenInfo whileToken, ExpressionNode condition, LexerExtensions.TokenInfo terminator)
        {
            _Keyword = keyword;
            _Body = body;
            _WhileToken = whileToken;
            _WhileCondition = condition;
            _Terminator = terminator;
        }

        /// <summary>
        /// Checks that the current token is '(' but does not consume it, so ExpressionNode.Parse
        /// starts at the '('. Testing IsEnd first stops a leftover last token from passing as the
        /// '('.
        /// </summary>
        static ExpressionNode ParseCondition(StatementReader reader, LexerExtensions.TokenInfo keyword)
        {
            if (reader.IsEnd || reader.CurrentToken.Value != "(")
                throw new SyntaxException(reader.CurrentToken, "Expected '(' after '" + keyword.Value + "'");
            return ExpressionNode.Parse(reader, TemplateParseFlags.None);
        }

        /// <summary>
        /// Reads one branch of an if-chain: 'if (...) body', or after elseToken either 'if (...)
        /// body' or a plain body. The reader is on the 'if', or on what follows the 'else'.
        /// </summary>
        public static StatementNode ParseBranch(StatementReader reader, LexerExtensions.TokenInfo elseToken)
        {
            // Stays default for a plain else branch, so FirstToken falls back to the else.
            var keyword = default(LexerExtensions.TokenInfo);
            ExpressionNode condition = null;
            if (reader.CurrentToken.Value == "if")
            {
                keyword = reader.CurrentToken;
                // Running out of input after 'if' yields null, not a SyntaxException, so no error
                // is recorded.
                if (!reader.Advance())
                    return null;
                // 'if constexpr' is read by skipping 'constexpr'; the condition must follow it
                // directly.
                if (reader.CurrentToken.Value == "constexpr" && !reader.Advance())
                    return null;
                condition = ParseCondition(reader, keyword);
                if (condition == null)
                    return null;
            }
            else if (!elseToken.HasText)
                throw new SyntaxException(reader.CurrentToken, "Expected 'if'");

            // The body is read through the reader, so it can be any statement, including a block
            // or another loop.
            var body = reader.ParseStatement();
            if (body == null)
                return null;
            return new StatementNode(elseToken, keyword, condition, body);
        }

        /// <summary>
        /// Reads 'while (...) body', 'for (...) body', 'switch (...) body' or
        /// 'do body while (...);'.
        /// </summary>
        public static StatementNode ParseLoop(StatementReader reader)
        {
            // Only while, for, switch or do reach this method from the reader's dispatch.
            var keyword = reader.CurrentToken;
            if (!reader.Advance())
                return null;

            if (keyword.Value == "do")
            {
                var doBody = reader.ParseStatement();
                // Input that ends right after the body has no 'while', so the loop is dropped
                // without an error.
                if (doBody == null || reader.IsEnd)
                    return null;
                var whileToken = reader.CurrentToken;
                if (whileToken.Value != "while")
                    throw new SyntaxException(whileToken, "Expected 'while' after the body of 'do'");
                if (!reader.Advance())
                    return null;
                var whileCondition = ParseCondition(reader, whileToken);
                if (whileCondition == null)
                    return null;
                // Only a ';' is consumed. Any other token stays current for the next statement,
                // and Format leaves it untouched because its Value is not ";".
                var terminator = reader.CurrentToken;
                if (terminator.Value == ";")
                    reader.Advance();
                return new StatementNode(keyword, doBody, whileToken, whileCondition, terminator);
            }

            var condition = ParseCondition(reader, keyword);
            if (condition == null)
                return null;
            var body = reader.ParseStatement();
            if (body == null)
                return null;

            // A block right after a case label follows the case-brace indentation.
            var block = body as StatementBlock;
            // The loop starts at 1 because each step looks at the statement before. For `switch
            // (x) { case 1: { ... } }` the block statements are [case 1:, block], so the second
            // one is marked. Any FlowControlStatement counts as the trigger, not only a case
            // label.
            if (keyword.Value == "switch" && block != null)
                for (int i = 1; i < block.Statements.Count; i++)
                    if (block.Statements[i - 1] is FlowControlStatement && block.Statements[i] is StatementBlock)
                        ((StatementBlock)block.Statements[i]).IsCaseBlock = true;

            return new StatementNode(default(LexerExtensions.TokenInfo), keyword, condition, body);
        }

        public override LexerExtensions.TokenInfo FirstToken
        {
            // For 'else if' and 'else' the node begins at the else.
            get { return _ElseToken.HasText ? _ElseToken : _Keyword; }
        }

        /// <summary>
        /// 'if', 'while', 'for', 'switch' or 'do'; none for a plain 'else' branch.
        /// </summary>
        public LexerExtensions.TokenInfo Keyword => _Keyword;

        /// <summary>
        /// The 'else' that starts an 'else if' or 'else' branch.
        /// </summary>
        public LexerExtensions.TokenInfo ElseToken => _ElseToken;

        /// <summary>
        /// The 'while' that ends a 'do' loop.
        /// </summary>
        public LexerExtensions.TokenInfo WhileToken => _WhileToken;

        /// <summary>
        /// Checked in this order: a do loop's terminator, then the body's last token, then the
        /// condition, then the first token.
        /// </summary>
        public override LexerExtensions.TokenInfo LastToken
        {
            get
            {
                if (_Terminator.HasText)
                    return _Terminator;
                if (_Body != null)
                    return _Body.LastToken;
                if (_Condition != null)
                    return _Condition.LastToken;
                return FirstToken;
            }
        }

        /// <summary>
        /// Only the body is returned; the condition expressions are not.
        /// </summary>
        public override IEnumerable<SyntaxNode> EnumerateChildren()
        {
            if (_Body != null)
                yield return _Body;
        }

        /// <summary>
        /// The condition's first token is its '(' (see ParseCondition). The space before it follows
        /// AfterControlBlockKeyword; the space just inside each parenthesis follows
        /// WithinControlBlock. With the defaults, `if(  x )` gets one space before '(' and none
        /// inside. A closing token that begins its own line keeps its line.
        /// </summary>
        void FormatCondition(ExpressionNode condition, StatementFormattingSettings settings, int indentation, EditBuffer buffer)
        {
            buffer.MoveToWhitespace(condition.FirstToken, settings.Spacing.AfterControlBlockKeyword ? " " : "");
            buffer.MoveToWhitespaceAfter(condition.FirstToken, settings.Spacing.WithinControlBlock ? " " : "");
            if (!condition.LastToken.IsFirstToken)
                buffer.MoveToWhitespace(condition.LastToken, settings.Spacing.WithinControlBlock ? " " : "");
            condition.ApplySpacing(this, null, settings, indentation, buffer);
        }

        public override void Format(StatementFormattingSettings settings, int indentation, EditBuffer buffer)
        {
            // An else branch skips base.Format, so the else is placed here instead of at the line
            // start.
            if (_ElseToken.HasText)
            {
                // 'else' follows a closing brace on its line unless it is set to begin its own;
                // after a statement without braces it always begins its own line.
                if (settings.NewLines.Else || buffer.GetPreviousTokenText(_ElseToken) != "}")
                    buffer.MoveToNewLine(_ElseToken, indentation);
                else
                    buffer.MoveToWhitespace(_ElseToken, " ");
                // In 'else if' the two words are joined by one space.
                if (_Keyword.HasText)
                    buffer.MoveToWhitespace(_Keyword, " ");
            }
            else
                base.Format(settings, indentation, buffer);

            // Null for a plain else and for a do loop.
            if (_Condition != null)
                FormatCondition(_Condition, settings, indentation, buffer);

            if (_Body != null)
            {
                var block = _Body as StatementBlock;
                // A ForStatement body goes one level deeper; the last argument is true only under
                // 'while' or 'for'.
                var empty = _Body as ForStatement;
                if (block != null)
                {
                    // For a switch, IndentBlockContents is ignored: with the defaults the contents
                    // get 1 + 1 = 2 levels.
                    int contentIndent = settings.Indentation.IndentBlockContents ? 1 : 0;
                    if (_Keyword.Value == "switch")
                        contentIndent = (settings.Indentation.IndentCaseLabels ? 1 : 0) + (settings.Indentation.IndentCaseContents ? 1 : 0);
                    // Code in the NewCode dialect uses the NewControlBlocks mode, and other code
                    // uses ControlBlocks.
                    block.FormatBody(settings, indentation, buffer, buffer.Dialect == Dialect.NewCode ? settings.NewLines.NewControlBlocks : settings.NewLines.ControlBlocks, contentIndent);
                }
                else if (empty != null)
                    empty.FormatBody(settings, indentation + 1, buffer, _Keyword.Value == "while" || _Keyword.Value == "for");
                else
                    _Body.Format(settings, indentation + 1, buffer);
            }

            if (_WhileToken.HasText)
            {
                // After a braced body, 'while' stays on the '}' line with one space. After an
                // unbraced body it starts its own line at the loop's level.
                if (_Body is StatementBlock)
                    buffer.MoveToWhitespace(_WhileToken, " ");
                else
                    buffer.MoveToNewLine(_WhileToken, indentation);
                FormatCondition(_WhileCondition, settings, indentation, buffer);
                // The space before ';' is removed only when the ';' does not begin its own line.
                if (_Terminator.Value == ";" && !_Terminator.IsFirstToken && settings.Spacing.RemoveBeforeSemicolons)
                    buffer.MoveToWhitespace(_Terminator, "");
            }
        }
    }
}
