/*
 * Formats a statement located by its terminator alone, either as an empty loop body or as an empty
 * statement. FirstToken returns the terminator, so all positioning acts on that one token.
 */
using BSPEngine;
using CppEngine.Statements;

//A statement whose position is defined by its terminating token (e.g. the single ';' in 'for(...);')
public class ForStatement : ExpressionStatement
{
	public ForStatement(ForInitializer initializer, LexerExtensions.TokenInfo terminator, LexerExtensions.TokenInfo next)
		: base(initializer, terminator, next)
	{
	}

	public override LexerExtensions.TokenInfo FirstToken
	{
		get { return LastToken; }
	}

    public override void Format(StatementFormattingSettings formatting, int indentation, EditBuffer state)
    {
        // Outside a loop body, formatting takes the empty-statement path.
        FormatBody(formatting, indentation, state, false);
    }

    public void FormatBody(StatementFormattingSettings formatting, int indentation, EditBuffer state, bool isLoopBody)
    {
        if (isLoopBody)
        {
            // For a loop body, Space or Newline places the terminator and skips base formatting;
            // any other setting falls back to it.
            switch (formatting.NewLines.BeforeEmptyLoopBodies)
            {
                case StatementFormattingSettings.SpaceOrNewLine.Space:
                    state.MoveToWhitespace(LastToken, " ");
                    return;

                case StatementFormattingSettings.SpaceOrNewLine.Newline:
                    state.MoveToNewLine(LastToken, indentation);
                    return;

                default:
                    base.Format(formatting, indentation, state);
                    return;
            }
        }

        // BeforeEmptyStatements puts the terminator on its own line at the current indentation.
        if (formatting.NewLines.BeforeEmptyStatements)
        {
            state.MoveToNewLine(LastToken, indentation);
            return;
        }

        base.Format(formatting, indentation, state);
    }
}
