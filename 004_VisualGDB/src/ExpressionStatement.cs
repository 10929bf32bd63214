/*
 * Parses a general statement from an expression and picks the statement class from the
 * expression's type and the token that follows. A ForInitializer, ParenthesisSpacingRule or
 * BracketSpacingRule becomes a ForStatement, LabelStatement or AccessSpecifierStatement. A ';' or
 * 'else' ends a plain ExpressionStatement. A '{' makes a BlockStatement; if the header list holds
 * a ':' operator, its '<'...'>' runs are first grouped into single nodes. Format applies
 * expression spacing, then adjusts whitespace around a ';' terminator and the token after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BSPEngine;
using CppEngine.Statements;
using MeldeTia.Tools;

//A statement consisting of an expression followed by a terminating token (e.g. 'x = 1;').
//Statements followed by a code block, labels and access specifiers are derived from it.
public class ExpressionStatement : SyntaxNode
{
    //Merges each '<' ... '>' sequence into a single node
    private static void GroupTemplateArguments(List<SpacingRuleBase> rules)
    {
        // start is the index of the outermost '<' and depth counts unmatched '<' rules. Nested
        // pairs such as '< a < b > >' are therefore folded only when the outer '>' closes.
        int start = -1;
        int depth = 0;
        for (int i = 0; i < rules.Count; i++)
        {
            SpacingRuleBase rule = rules[i];
            // Null entries are skipped and neither open nor close a group.
            if (rule == null)
                continue;

            if (rule.FirstToken.Value == "<")
            {
                if (depth++ == 0)
                    start = i;
            }
            else if (rule.FirstToken.Value == ">")
            {
                if (--depth == 0)
                {
                    // The group runs from the '<' token to the '>' token and holds only the rules
                    // between them; e.g. start 2 and i 5 slice indexes 3 and 4, then RemoveRange
                    // drops indexes 2 through 5.
                    var group = new ExpressionNode(rules[start].FirstToken, rules[i].LastToken, new ExpressionList(rules.Slice(start + 1, i - start - 1).ToArray()));
                    rules.RemoveRange(start, i - start + 1);

                    // If the rule now at start is a ScopedName whose head is an ExpressionNode,
                    // the group becomes the new head and the old head is prepended to the rest,
                    // keeping one scoped-name node.
                    bool merged = false;
                    if (start < rules.Count)
                    {
                        var scopedName = rules[start] as ScopedName;
                        if (scopedName != null)
                        {
                            var head = scopedName.Head as ExpressionNode;
                            if (head != null)
                            {
                                rules[start] = new ScopedName(group, scopedName.Rest.EnsureNotNull().PrependSlow(head).ToArray(), scopedName.Name);
                                merged = true;
                            }
                        }
                    }

                    if (!merged)
                        rules.Insert(start, group);
                    // The loop's i++ then resumes just after the merged node, which now takes one
                    // slot.
                    i = start;
                }
            }
        }
    }

    public ExpressionStatement(Expression expression, LexerExtensions.TokenInfo terminator, LexerExtensions.TokenInfo nextToken)
    {
        _Expression = expression;
        _Terminator = terminator;
        _NextToken = nextToken;
    }

    /// <summary>
    /// Returns null when the expression fails to parse or a following block fails. It also returns
    /// null when an unexpected token follows, after incrementing the reader's skip count.
    /// </summary>
    internal static ExpressionStatement ParseStatement(StatementReader reader)
    {
        Expression expr = Expression.Parse(reader, Expression.ExpressionFlags.ExtensionKeywords | Expression.ExpressionFlags.Labels | Expression.ExpressionFlags.Declarations);
        if (expr == null)
            return null;

        var forInitializer = expr as ForInitializer;
        if (forInitializer != null)
        {
            // The current token becomes the terminator and is consumed; the next token is kept
            // only if the terminator is ';' and input remains.
            LexerExtensions.TokenInfo terminator = reader.CurrentToken;
            reader.Advance();
            LexerExtensions.TokenInfo next;
            if (terminator.Value != ";" || reader.IsEnd)
                next = default(LexerExtensions.TokenInfo);
            else
                next = reader.CurrentToken;
            return new ForStatement(forInitializer, terminator, next);
        }

        var label = expr as ParenthesisSpacingRule;
        if (label != null)
            return new LabelStatement(label);

        var accessSpecifier = expr as BracketSpacingRule;
        if (accessSpecifier != null)
            return new AccessSpecifierStatement(accessSpecifier);

        if (reader.CurrentToken.Value == ";" || reader.CurrentToken.Value == "else")
        {
            // After ';' the semicolon is the terminator; before 'else' the expression's own last
            // token is, so IsUnterminated reports true unless that token is ';'.
            LexerExtensions.TokenInfo terminator = reader.CurrentToken.Value == ";" ? reader.CurrentToken : expr.LastToken;
            reader.Advance();
            LexerExtensions.TokenInfo next;
            if (!reader.IsEnd)
                next = reader.CurrentToken;
            else
                next = default(LexerExtensions.TokenInfo);
            return new ExpressionStatement(expr, terminator, next);
        }

        if (reader.CurrentToken.Value == "{")
        {
            StatementBlock block = StatementBlock.ParseBlock(reader);
            if (block == null)
                return null;

            // Only an ExpressionList header holding a ':' operator is regrouped. The result
            // replaces the header only if Validator accepts it; otherwise the original expression
            // is kept.
            var list = expr as ExpressionList;
            if (list != null)
            {
                bool hasColon = false;
                foreach (SpacingRuleBase rule in list.Items)
                {
                    if (rule is OperatorSpacingRule && rule.FirstToken.Value == ":")
                    {
                        hasColon = true;
                        break;
                    }
                }

                if (hasColon)
                {
                    var rules = new List<SpacingRuleBase>(list.Items);
                    GroupTemplateArguments(rules);
                    if (Validator.IsValid(rules))
                        expr = new ExpressionList(rules.ToArray());
                }
            }

            return new BlockStatement(expr, block);
        }

        // At '}' or end of input there is no terminator token, so the expression's last token ends
        // the statement and no next token is kept.
        if (reader.CurrentToken.Value == "}" || reader.IsEnd)
            return new ExpressionStatement(expr, expr.LastToken, default(LexerExtensions.TokenInfo));

        reader.IncrementSkipCount();
        return null;
    }

    public override LexerExtensions.TokenInfo FirstToken
    {
        get
        {
            // With no expression, FirstToken is the default TokenInfo.
            if (_Expression != null)
                return _Expression.FirstToken;
            return default(LexerExtensions.TokenInfo);
        }
    }

    public override LexerExtensions.TokenInfo LastToken
    {
        get { return _Terminator; }
    }

    public override IEnumerable<SyntaxNode> EnumerateChildren()
    {
        yield break;
    }

    public override void Format(StatementFormattingSettings formatting, int indentation, EditBuffer state)
    {
        base.Format(formatting, indentation, state);

        if (_Expression != null)
            _Expression.ApplySpacing(this, null, formatting, indentation, state);

        // Semicolon spacing applies only when the terminator really is ';'.
        if (_Terminator.Value == ";")
        {
            // A ';' that starts its line keeps its position; otherwise the space before it is
            // removed when the setting asks.
            if (!_Terminator.IsFirstToken && formatting.Spacing.RemoveBeforeSemicolons)
                state.MoveToWhitespace(_Terminator, "");

            if (formatting.Spacing.AfterSemicolons)
            {
                // One space goes after ';' only when a next token exists on the same line, so a
                // line break after ';' is left alone.
                if (_NextToken.HasText && _NextToken.Line == _Terminator.Line)
                    state.MoveToWhitespace(_NextToken, " ");
            }
        }
    }

    public override bool IsUnterminated
    {
        get { return _Terminator.Value != ";"; }
    }

    /// <summary>
    /// Protected so derived statements can read the expression and terminator.
    /// </summary>
    protected Expression _Expression;
    protected LexerExtensions.TokenInfo _Terminator;
    /// <summary>
    /// Token after the terminator, used only for spacing after ';'; default when there is none.
    /// </summary>
    private LexerExtensions.TokenInfo _NextToken;
}
