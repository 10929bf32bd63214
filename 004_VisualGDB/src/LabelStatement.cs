/*
 * Formats 'label:' statements according to the label indentation setting.
 */
using System;
using System.Linq;
using BSPEngine;
using CppEngine.Statements;


//Objects of this type are created for statements of the formet 'label:'
public class LabelStatement : ExpressionStatement
{
    public LabelStatement(ParenthesisSpacingRule declaration) :
        base(declaration, declaration.LastToken, default(LexerExtensions.TokenInfo))
    {
    }

    public override void Format(StatementFormattingSettings formatting, int indentation, EditBuffer state)
    {
        StatementFormattingSettings.LabelIndentation li = formatting.Indentation.IndentLabels;
        // Half moves the label out one level, floored at 0. Leftmost moves it to the line start
        // using Int32.MinValue as indentation and skips all further formatting.
        if (li == StatementFormattingSettings.LabelIndentation.Half)
        {
            indentation = Math.Max(0, indentation - 1);
        }
        else if (li == StatementFormattingSettings.LabelIndentation.Leftmost)
        {
            state.MoveToLineStart(_Expression.FirstToken, Int32.MinValue);
            return;
        }

        base.Format(formatting, indentation, state);


        // Whitespace before the label's last token is removed.
        state.MoveToWhitespace(this.LastToken, "");
    }
}
