/*
 * Adjusts whitespace in an edit buffer around C++ operator tokens, driven by formatting settings.
 * Each class wraps a span of lexer tokens as an expression, and only the operator rule overrides
 * spacing. The caller passes the operator's sibling expressions and its index. The method inspects
 * the neighbours to choose comma, scope, unary, conditional, assignment, angle-bracket or
 * pointer/reference handling, then rewrites the gap before the operator and the gap before the
 * next sibling.
 */
using CppEngine.Statements;

public abstract class SpacingRuleBase : Expression
{
    public SpacingRuleBase(LexerExtensions.TokenInfo first, LexerExtensions.TokenInfo last) : base(first, last) { }
}

/// <summary>
/// Wraps a single literal token; the operator rule checks for this type when deciding whether `*`,
/// `&amp;` or `&amp;&amp;` multiplies a number.
/// </summary>
public class NumericLiteralRule : SpacingRuleBase
{
    public NumericLiteralRule(LexerExtensions.TokenInfo token) : base(token, token) { }
}

public class OperatorSpacingRule : SpacingRuleBase
{
    public OperatorSpacingRule(LexerExtensions.TokenInfo token) : base(token, token) { }

    public override void ApplySpacing(SyntaxNode node, ExpressionNode parent, StatementFormattingSettings settings, int indent, EditBuffer buffer)
    {
        // With no siblings, both neighbours are null. Only edits that need no neighbour, such as
        // the space before a comma or a scope operator, can happen; the binary modes below require
        // a previous sibling.
        ApplySpacingAround(node, parent, settings, indent, buffer, null, -1);
    }

    public void ApplySpacingAround(SyntaxNode node, ExpressionNode parent, StatementFormattingSettings settings, int indent, EditBuffer buffer, Expression[] siblings, int index)
    {
        // The inherited spacing runs first, and the operator-specific edits below then overwrite
        // the whitespace they touch.
        base.ApplySpacing(node, parent, settings, indent, buffer);

        bool isPrefix = false;
        Expression previous = (siblings == null || index == 0) ? null : siblings[index - 1];
        Expression next = (siblings == null || index == siblings.Length - 1) ? null : siblings[index + 1];
        while (next is ScopedName) next = ((ScopedName)next).Head;

        bool skipBefore = false;
        bool skipAfter = false;
        StatementFormattingSettings.SpacingMode mode = settings.Spacing.BinaryOperators;
        // After the `operator` keyword, as in `operator+`, the gap before this token is left as it
        // is.
        if (previous != null && previous.LastToken.Value == "operator")
            skipBefore = true;

        switch (this.FirstToken.Value)
        {
            case ",":
                // Tokens flagged IsFirstToken keep their leading whitespace throughout this
                // method.
                if (!this.FirstToken.IsFirstToken) buffer.MoveToWhitespace(this.FirstToken, (settings.Spacing.BeforeCommas) ? " " : "");
                if (next != null && !next.FirstToken.IsFirstToken) buffer.MoveToWhitespace(next.FirstToken, settings.Spacing.AfterCommas ? " " : "");
                return;

            case "::":
            case "->":
            case ".":
                // A `.` with no previous sibling or right after a comma is left untouched, even
                // when scope spacing removal is on.
                if (settings.Spacing.RemoveSpacesAroundScopeOperators && !(this.FirstToken.Value == "." && (previous == null || previous.LastToken.Value == ",")))
                {
                    if (!this.FirstToken.IsFirstToken) buffer.MoveToWhitespace(this.FirstToken, "");
                    if (next != null && !next.FirstToken.IsFirstToken) buffer.MoveToWhitespace(next.FirstToken, "");
                }
                return;

            case "!": //unary operators
            case "~":
            case "++":
            case "--":
            case "-":
                // A `-` following an operand, as in `a - b`, is binary subtraction and falls
                // through to the binary-operator mode.
                if (this.FirstToken.Value == "-" && previous != null && !(previous is OperatorSpacingRule))
                    break;
                // `!`, `~` and `-` are always prefix here; `++` and `--` may also follow their
                // operand.
                isPrefix = this.FirstToken.Value != "++" && this.FirstToken.Value != "--";

                if (settings.Spacing.RemoveSpacesAroundUnaryOperators)
                {
                    // Postfix case, e.g. `i ++` becomes `i++` by clearing the gap before the
                    // operator; otherwise the gap before the operand that follows is cleared.
                    if (!isPrefix && previous != null && !(previous is OperatorSpacingRule))
                    {
                        if (!this.FirstToken.IsFirstToken)
                            buffer.MoveToWhitespace(this.FirstToken, "");
                    }
                    else if (next != null && (isPrefix || !(next is OperatorSpacingRule)) && !next.FirstToken.IsFirstToken)
                        buffer.MoveToWhitespace(next.FirstToken, "");
                }
                return;

            case ":":
            case "?":
                mode = settings.Spacing.ConditionalOperator;
                break;

            case "=":
                mode = settings.Spacing.AssignmentOperator;
                break;

            case "<":
            case ">":
                // A `<` or `>` with a matching bracket among its siblings is treated as a template
                // bracket, and its spacing is not changed.
                if (HasMatchingAngleBracket(siblings, index))
                    return;
                // Split shift tokens such as `>` `>` keep no gap added or removed between the two
                // halves.
                skipBefore |= (previous != null && previous.LastToken.Value == this.LastToken.Value);
                skipAfter |= (next != null && next.LastToken.Value == this.LastToken.Value);
                break;

            case "&&":
            case "&":
            case "*":
                // Before a literal, a leading digit means multiplication and falls through to
                // binary spacing; any other literal leaves the spacing unchanged.
                if (next is NumericLiteralRule)
                {
                    string text = next.FirstToken.Value; //Pointer/ref or multiply
                    if (!string.IsNullOrEmpty(text) && text[0] >= '0' && text[0] <= '9')
                        break;
                    return;
                }
                // Declarator forms such as `int* p`, `T&...` or a trailing `&` keep their current
                // spacing.
                if ((next is ExpressionNode) || next == null || next is TemplateArgumentNode || (next != null && (next.FirstToken.Value == "<" || next.FirstToken.Value == ">" || next.FirstToken.Value == "," || next.FirstToken.Value == "=" || next.FirstToken.Value == "...")) || (next is OperatorSpacingRule && ((OperatorSpacingRule)next).FirstToken.Value == this.FirstToken.Value)) //Reference/parameter pack/trailing & or pointer type
                    return;
                if ((previous is OperatorSpacingRule) && (((OperatorSpacingRule)previous).FirstToken.Value == this.FirstToken.Value)) //Second ** / &&
                    return;
                break;
            case "...":
                return;
        }

        // The gap before the operator is changed only when there is an operand before it.
        if (mode == StatementFormattingSettings.SpacingMode.RemoveSpaces)
        {
            if (!this.FirstToken.IsFirstToken && previous != null && !skipBefore)
                buffer.MoveToWhitespace(this.FirstToken, "");
            if (next != null && !next.FirstToken.IsFirstToken && !skipAfter)
                buffer.MoveToWhitespace(next.FirstToken, "");
        }
        else if (mode == StatementFormattingSettings.SpacingMode.InsertSpaces)
        {
            // Only empty gaps get a space, so whitespace that is already there is never reduced to
            // one space.
            if (!this.FirstToken.IsFirstToken && this.FirstToken.Prefix == "" && previous != null && !skipBefore)
                buffer.MoveToWhitespace(this.FirstToken, " ");
            if (next != null && !next.FirstToken.IsFirstToken && next.FirstToken.Prefix == "" && !skipAfter)
                buffer.MoveToWhitespace(next.FirstToken, " ");
        }
    }

    /// <summary>
    /// Searches in one direction only: forward from `&lt;` for a `&gt;`, backward from `&gt;` for a
    /// `&lt;`. For siblings [A, &lt;, B, &gt;] at index 1, the forward scan finds `&gt;` at index 3
    /// and returns true.
    /// </summary>
    private bool HasMatchingAngleBracket(Expression[] siblings, int index)
    {
        string text = FirstToken.Value;
        int step;
        string counterpart;
        switch (text)
        {
            case "<":
                step = 1;
                counterpart = ">";
                break;
            case ">":
                step = -1;
                counterpart = "<";
                break;
            default:
                return false;
        }

        // Without usable sibling context, the bracket is reported as matched, so its spacing is
        // left alone.
        if (siblings == null || index < 0 || index > siblings.Length)
            return true;

        for (int i = index + step; i >= 0 && i < siblings.Length; i += step)
            if ((siblings[i] is OperatorSpacingRule) && siblings[i].FirstToken.Value == counterpart)
                return true;

        return false;
    }
}

/// <summary>
/// These rules carry token spans only and use the spacing behaviour inherited from Expression.
/// </summary>
public class DeclarationSpacingRule : SpacingRuleBase { public DeclarationSpacingRule(LexerExtensions.TokenInfo token) : base(token, token) { } }

public class ParenthesisSpacingRule : SpacingRuleBase { public ParenthesisSpacingRule(LexerExtensions.TokenInfo first, LexerExtensions.TokenInfo last) : base(first, last) { } } 

public class BracketSpacingRule : SpacingRuleBase { public BracketSpacingRule(LexerExtensions.TokenInfo first, LexerExtensions.TokenInfo last) : base(first, last) { } }

public class TrailingSpacingRule : SpacingRuleBase { public TrailingSpacingRule(LexerExtensions.TokenInfo token) : base(token, token) { } }
