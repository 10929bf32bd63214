/*
 * Parses a C or C++ enum declaration and lays it out. Parse reads the enum keyword, an optional
 * "class" (skipped only outside plain C), the type declarator, an optional braced value list,
 * optional trailing declarators and a closing token, and returns null as soon as any sub-parse
 * fails. ApplyFormatting aligns the braced values and spaces the trailing declarators.
 */
using System.Collections.Generic;
using System.Linq;
using CppEngine.Statements;

public class EnumNode : SyntaxNode
{
    Token mEnumKeyword;
    Declarator mTypeReference;
    BraceBlock mEnumList;
    Declarator mTrailingDeclarators;
    Token mSemicolon;

    public EnumNode(Token e, Declarator a, BraceBlock d, Declarator c, Token b)
    {
        mEnumKeyword = e;
        mTypeReference = a;
        mEnumList = d;
        mTrailingDeclarators = c;
        mSemicolon = b;
    }

    internal static EnumNode Parse(Parser a)
    {
        // The current token is kept as the enum keyword without checking its text.
        var h = a.Current;
        if (!a.HandleSkipNextToken())
            return null;

        if (a.Current.Text == "class" && !a.IsPlainC)
        {
            _ = a.Current;
            if (!a.HandleSkipNextToken())
                return null;
        }

        // The type name is read before any brace, so the value list is handled separately below.
        var e = Declarator.Parse(a, DeclaratorFlags.All | DeclaratorFlags.InlineDirect);
        if (e == null)
            return null;

        BraceBlock c = null;
        if (a.Current.Text == "{")
        {
            c = BraceBlock.Parse(default(Token), a);
            if (c == null)
                return null;
        }

        Declarator j = null;
        // Any token other than ";" starts trailing declarators; in "enum E { A } x;" j covers x.
        if (a.Current.Text != ";")
        {
            j = Declarator.Parse(a, DeclaratorFlags.All);
            if (j == null)
                return null;
        }

        // The current token is stored as the closing token without checking its text, and the
        // result of the skip is not checked.
        var f = a.Current;
        a.HandleSkipNextToken();
        return new EnumNode(h, e, c, j, f);
    }

    public override Token FirstToken { get { return mEnumKeyword; } }

    public override Token LastToken { get { return mSemicolon; } }

    /// <summary>
    /// Enum nodes report no children, so tree walks stop here.
    /// </summary>
    public override IEnumerable<SyntaxNode> GetChildren() { yield break; }

    public override void ApplyFormatting(StatementFormattingSettings a, int c, FormatState b)
    {
        base.ApplyFormatting(a, c, b);
        if (mEnumList != null)
        {
            // The first formatting pass uses the new-type line-break setting and later passes use
            // the ordinary one.
            var d = b.Mode == FormattingMode.InitialFormat ? a.NewLines.NewTypes : a.NewLines.Types;
            mEnumList.AppendBracedContents(this, a, null, c, b, a.Spacing.EnumValueAlignment, d);
        }

        if (mTrailingDeclarators != null)
            mTrailingDeclarators.AppendListSpacingAndOptionalLineBreaks(this, null, a, c, b);
    }
}
