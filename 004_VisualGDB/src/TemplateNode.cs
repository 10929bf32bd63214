/*
 * Parses a C++ template prefix together with the statement it applies to, and formats both. In C
 * mode parsing is handed straight to the declaration parser, so no template node is built.
 * Otherwise Parse takes the template keyword, an optional parameter list in angle brackets and one
 * statement, and returns null if any of these fails. Formatting indents the statement one extra
 * level when it starts on a different line from the keyword.
 */
using System.Collections.Generic;
using CppEngine.Statements;

public class TemplateNode : SyntaxNode
{
    Token mTemplateKeyword;
    TemplateParameters mParameters;
    SyntaxNode mStatement;
    public TemplateNode(Token a, TemplateParameters c, SyntaxNode b) { mTemplateKeyword = a; mParameters = c; mStatement = b; }

    /// <summary>
    /// template_prefixed_statement :
    /// ["template" "<" arg_list!token-type=placeholder ">"]
    /// single_statement
    ///   ;
    /// </summary>
    internal static SyntaxNode Parse(Parser a)
    {
        // Non-C++ input returns whatever the declaration parser produces, which is not a
        // TemplateNode.
        if (!a.IsCPlusPlus)
            return DeclarationParser.Parse(a);

        if (a.Current.Text != "template")
            throw new ParseException(a.Current, "Expected a 'template' keyword");

        var d = a.Current;

        if (!a.HandleSkipNextToken())
            return null;

        TemplateParameters b = null;
        // Without "<" the parameter list stays null, and only the following statement is parsed.
        if (a.Current.Text == "<")
        {
            b = TemplateParameters.Parse(a, TemplateParameterKind.TemplateParamContext);
            if (b == null)
                return null;
        }

        var c = a.HandleParseSingleStatement();

        if (c == null)
            return null;

        return new TemplateNode(d, b, c);
    }

    public override Token Token { get { return mTemplateKeyword; } }

    public override Token LastToken { get { return mStatement.LastToken; } }

    public override IEnumerable<SyntaxNode> GetChildren() { yield return mStatement; }

    public override void ApplyFormatting(StatementFormattingSettings a, int c, FormatState b)
    {
        base.ApplyFormatting(a, c, b);
        if (mStatement != null)
        {
            var e = c;
            // With the keyword at level 2 on one line and the statement on the next, the statement
            // is formatted at level 3 unless DoNotIndentTemplateContents is set.
            if (mStatement.Token.Line != mTemplateKeyword.Line && !a.Indentation.DoNotIndentTemplateContents)
                e++;

            mStatement.ApplyFormatting(a, e, b);
        }

        // Parameter spacing runs after the statement is formatted and uses the level of the
        // template prefix.
        if (mParameters != null)
            mParameters.AppendListSpacingAndOptionalLineBreaks(this, null, a, c, b);
    }
}
