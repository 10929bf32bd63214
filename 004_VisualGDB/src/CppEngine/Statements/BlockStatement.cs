/*
 * Parses a brace-delimited block of statements and lays out its braces and children for
 * formatting. Parse consumes tokens from the opening brace up to a closing one, calling
 * StatementParser.ParseStatement for each child; a block that reaches end of input is kept and
 * flagged as unclosed. FormatStatement drives FormatContents, which first calls the static
 * FormatBraces for the two brace tokens and then formats each child at the block's content
 * indentation.
 */
using System.Collections.Generic;

namespace CppEngine.Statements
{
    public class BlockStatement : Statement
    {
        public override bool IsUnclosed
        {
            get
            {
                // A block is unclosed only when Parse reached end of input before finding a
                // closing brace.
                return isTopLevelStatement;
            }
        }

        /// <summary>
        /// Expects tokens.Current to be the opening brace. Returns null if no token follows it, or
        /// if a child fails to parse before end of input.
        /// </summary>
        internal static BlockStatement Parse(StatementParser tokens)
        {
            BlockStatement result = new BlockStatement();

            result.OpenParen = tokens.Current;
            if (!tokens.MoveNext())
                return null;

            while(true)
            {
                if (tokens.Current.Content == "}")
                    break;

                Statement statement = tokens.ParseStatement();
                if (statement == null)
                {
                    // A null child at end of input means the brace was never closed, so the
                    // partial block is kept rather than thrown away.
                    if (tokens.EOF)
                    {
                        result.isTopLevelStatement = true;
                        break;
                    }
                    else
                        return null;
                }

                result.content.Add(statement);
            }

            // After a normal exit Current is the "}" token, which is consumed so the caller
            // resumes after the block.
            result.CloseParen = tokens.Current;
            tokens.MoveNext();
            return result;
        }

        public override SourceToken OpenBrace
        {
            get
            {
                return OpenParen;
            }
        }

        public override SourceToken CloseBrace
        {
            get
            {
                return CloseParen;
            }
        }

        public override IEnumerable<Statement> GetChildStatements()
        {
            return content;
        }
       
        public static void FormatBraces(StatementFormattingSettings formattingSettings, int parentIndentation, CodeWriter marks, bool forceMultiLine, SourceToken openParen, SourceToken returnTo, StatementFormattingSettings.NewLineMode newLine, bool forceIndentContents)
        {
            // forceIndentContents selects the case-brace indentation setting instead of the
            // general brace setting.
            bool indentparens = forceIndentContents ? formattingSettings.Indentation.IndentCaseBraces : formattingSettings.Indentation.IndentBraces;

            bool oneliner = false;
            // Braces on one line, such as "{}", stay a one-liner when m_MarkEmptyLineComments is
            // not BraceStyle.Remove or newLine is Remove; otherwise they fall through to the
            // multi-line layout.
            if (openParen.Line == returnTo.Line)
            {
                if (marks.m_MarkEmptyLineComments != BraceStyle.Remove || newLine == StatementFormattingSettings.NewLineMode.Remove)
                {
                    if (forceMultiLine)
                    {
                        marks.MarkTrailingComment(returnTo, formattingSettings.Spacing.BetweenEmptyBraces ? " " : "");
                        if (!openParen.HasLineBreakAfter)
                            marks.MarkTrailingComment(openParen, " ");
                        else
                            marks.HangingIndent(openParen, parentIndentation);
                    }

                    oneliner = true;
                }
            }

            if (oneliner == false)
            {
                // In Keep mode, an existing break after the opening brace becomes a hanging
                // indent; without one, a single space follows the brace.
                if (newLine == StatementFormattingSettings.NewLineMode.Remove)
                    marks.MarkTrailingComment(openParen, " ");
                else if (newLine == StatementFormattingSettings.NewLineMode.Add)
                    marks.AddNewlineIndent(openParen, parentIndentation + (indentparens ? 1 : 0));
                else if (openParen.HasLineBreakAfter)
                    marks.HangingIndent(openParen, parentIndentation + (indentparens ? 1 : 0));
                else
                    marks.MarkTrailingComment(openParen, " ");

                // The closing brace goes on its own line at the brace indentation; for example,
                // parentIndentation 1 with indented braces gives 2.
                marks.AddNewlineIndent(returnTo, parentIndentation + (indentparens ? 1 : 0));
            }
        }

        public void FormatContents(StatementFormattingSettings formattingSettings, int parentIndentation, CodeWriter marks, StatementFormattingSettings.NewLineMode newLine, int extraIndent)
        {
            // Passing true for forceMultiLine when content is missing or empty turns on the
            // spacing rules for empty braces.
            FormatBraces(formattingSettings, parentIndentation, marks, content == null || content.Count == 0, OpenParen, this.CloseParen, newLine, isCaseBlock);

            if (content != null)
            {
                int indentation = parentIndentation + extraIndent;

                // With AfterOpeningBrace, a first statement on the opening brace's line is moved
                // to a new line, but only when the block already spans several lines.
                if (formattingSettings.NewLines.AfterOpeningBrace && content.Count > 0 && content[0].Start.Line == OpenParen.Line && OpenParen.Line != CloseParen.Line)
                    marks.AddNewlineIndent(content[0].Start, indentation);

                foreach (Statement s in content)
                    s.FormatStatement(formattingSettings, indentation, marks);
            }
        }

        public override void FormatStatement(StatementFormattingSettings formattingSettings, int parentIndentation, CodeWriter marks)
        {
            base.FormatStatement(formattingSettings, parentIndentation, marks);
            // Children go one step deeper only when IndentBlockContents is set; for example,
            // parent 2 gives 3, otherwise 2.
            FormatContents(formattingSettings, parentIndentation, marks, StatementFormattingSettings.NewLineMode.Keep, formattingSettings.Indentation.IndentBlockContents ? 1 : 0);
        }

        public BlockStatement()
        {
            // content starts empty so Parse can append children directly.
            content = new List<Statement>();
        }
    }
}
