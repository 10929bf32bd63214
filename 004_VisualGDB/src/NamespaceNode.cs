/*
 * Parses a C++ namespace declaration and formats its body. Parse requires the namespace keyword,
 * reads a name only when the next token is not "{", then parses the declaration block, and returns
 * null if any step fails. During formatting the contents are indented one level only when the
 * indentation settings ask for it.
 */
using System.Collections.Generic;
using CppEngine;
using CppEngine.Statements;

public class NamespaceNode : SyntaxNode
{
    Token NamespaceKeyword;
    Declarator TypeReference;
    DeclarationBlock mContents;

    public NamespaceNode(Token d, Declarator b, DeclarationBlock c) { NamespaceKeyword = d; TypeReference = b; mContents = c; }

    internal static NamespaceNode Parse(Parser a)
    {
        if (a.Current.Text != "namespace")
            throw new ParseException(a.Current, "Expected a 'namespace' keyword");

        var d = a.Current;
        if (!a.HandleSkipNextToken())
            return null;

        Declarator b = null;

        // An anonymous namespace such as "namespace { ... }" leaves the name null.
        if (a.Current.Text != "{")
        {
            b = Declarator.Parse(a, DeclaratorFlags.InlineDirect);
            if (b == null)
                return null;
        }

        var c = DeclarationBlock.Parse(a);
        if (c == null)
            return null;

        return new NamespaceNode(d, b, c);
    }
    public override Token Token { get { return NamespaceKeyword; } }
    /// <summary>
    /// The node ends wherever its declaration block ends.
    /// </summary>
    public override Token LastToken { get { return ((SyntaxNode)mContents).LastToken; } }

    public override IEnumerable<SyntaxNode> GetChildren() { yield return mContents; }

    public override void ApplyFormatting(StatementFormattingSettings a, int c, FormatState b)
    {
        base.ApplyFormatting(a, c, b);
        if (mContents != null)
        {
            // The first formatting pass uses the new-namespace line-break setting and later passes
            // use the ordinary one.
            var d = b.Mode == FormattingMode.InitialFormat ? a.NewLines.NewNamespaces : a.NewLines.Namespaces;
            mContents.AppendContents(a, c, b, d, a.Indentation.IndentNamespaceContents ? 1 : 0);
        }
    }
}
