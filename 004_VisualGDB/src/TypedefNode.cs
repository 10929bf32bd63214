/*
 * Parses a typedef and formats its declaration. After the keyword, class, struct and union go to
 * the class parser, enum goes to EnumNode, and any other token goes to the declaration parser. A
 * failed inner parse makes the whole typedef null. When formatting, contents that start on a later
 * line than the keyword get one extra indent level.
 */
using System.Collections.Generic;
using CppEngine;
using CppEngine.Statements;

public class TypedefNode : SyntaxNode
{
    Token mTypedefKeyword;
    SyntaxNode mContents;

    public TypedefNode(Token b, SyntaxNode a) { mTypedefKeyword = b; mContents = a; }
    internal static TypedefNode Parse(Parser a)
    {
        if (a.Current.Text != "typedef")
            throw new ParseException(a.Current, "Expected a 'typedef' keyword");
        var d = a.Current;
        if (!a.HandleSkipNextToken())
            return null;
        SyntaxNode e;
        // Only the first token after "typedef" picks the parser.
        switch (a.Current.Text)
        {
            case "class":
            case "struct":
            case "union":
                e = ClassParser.Parse(a);
                break;
            case "enum":
                e = EnumNode.Parse(a);
                break;
            default:
                e = DeclarationParser.Parse(a);
                break;
        }

        if (e == null)
            return null;

        return new TypedefNode(d, e);
    }

    public override Token FirstToken { get { return mTypedefKeyword; } }
    public override Token LastToken { get { return mContents.LastToken; } }
    public override IEnumerable<SyntaxNode> GetChildren() { yield return mContents; }

    public override void ApplyFormatting(StatementFormattingSettings a, int b, FormatState c)
    {
        base.ApplyFormatting(a, b, c);

        if (mContents != null)
        {
            // "typedef" on one line followed by "struct S {...}" on the next puts the struct one
            // level deeper.
            if (mContents.Token.Line != mTypedefKeyword.Line)
                b++;
            mContents.ApplyFormatting(a, b, c);
        }
    }
}
