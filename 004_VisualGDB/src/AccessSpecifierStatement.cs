/*
 * Formats an access-specifier statement, moving it out one indent level unless the settings indent
 * access specifiers, then pulling its last token against the text before it.
 */
using System;
using System.Linq;
using BSPEngine;
using CppEngine.Statements;

public class AccessSpecifierStatement : ExpressionStatement
{
	public AccessSpecifierStatement(BracketSpacingRule declaration)
        : base(declaration, declaration.LastToken, default(LexerExtensions.TokenInfo))
	{
	}


	public override void Format(StatementFormattingSettings formatting, int indentation, EditBuffer state)
	{
        if (!formatting.Indentation.IndentAccessSpecifiers)
            indentation = Math.Max(0, indentation - 1);

        base.Format(formatting, indentation, state);

        // Any whitespace before the statement's last token is removed.
        state.MoveToWhitespace(LastToken, "");
	}
}
