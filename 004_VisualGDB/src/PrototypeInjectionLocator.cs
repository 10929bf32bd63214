/*
 * Finds the byte offset in a source text at which function prototypes are to be inserted,
 * returning it with the file path and content in an InjectionPoint, or null. It splits the text
 * into token lines, then parses statements and picks the start of the first block statement. If
 * none qualifies, it falls back to the first line whose first non-whitespace token is not invalid,
 * a comment or a preprocessor directive. Progress and the outcome go to the optional logger.
 */
using CppEngine.Statements;
using System;
using System.Collections.Generic;
using System.Linq;

public static class PrototypeInjectionLocator
{
    /// <summary>
    /// Result record: ByteOffset is a byte position, not a character position, and Content is
    /// passed through unchanged from the caller.
    /// </summary>
    public class InjectionPoint
    {
        public string FilePath;
        public int ByteOffset;
        public string Content;
    }

    /// <summary>
    /// Returns null both when no location is found and when any exception is thrown, so callers
    /// cannot tell the two apart.
    /// </summary>
    public static InjectionPoint FindInjectionPoint(string filePath, SourceText source, string content, ILogger log)
    {
        try
        {
            using (log?.BeginOperation("Locating injection point for Arduino function prototypes...", -1, ScopeOptions.Default))
            {
                var environment = new Lexer(null, false);
                // The same line sequence feeds the statement reader here and the fallback scan
                // below.
                IEnumerable<LexerExtensions.LineTokens> statements = LexerExtensions.SplitLines(environment, source.Text, 0, int.MaxValue);
                using (var configuration = new StatementReader(LexerExtensions.EnumerateTokens(environment, statements, true, true), true, StatementFormattingSettings.Default, null, -1, -1))
                {
                    for (; ; )
                    {
                        var nextNode = configuration.ParseStatement();
                        if (nextNode == null)
                        {
                            break;
                        }
                        var statement = nextNode as BlockStatement;
                        // Only a block statement whose first token lies on a LineTextFragment
                        // qualifies, because its LineNumber is needed to compute the position.
                        if (statement != null && statement.FirstToken.Line as LexerExtensions.LineTextFragment != null)
                        {
                            // The character position is the line's LineNumber plus the token's
                            // Start within the line; ToByteOffset then turns it into a byte
                            // offset.
                            var position = ((LexerExtensions.LineTextFragment)statement.FirstToken.Line).LineNumber + nextNode.FirstToken.Token.Start;
                            var bytePosition = source.ToByteOffset(position);
                            log?.Log(string.Format("Injecting function prototypes in {0} at byte offset {1} (global char offset {2}, line #{3})...", filePath, bytePosition, position, statement.FirstToken.Line.Offset + 1), Constants.Info);
                            return new InjectionPoint { FilePath = filePath, ByteOffset = bytePosition, Content = content };
                        }
                    }
                }
                foreach (var x in statements)
                {
                    var tokenWithStatements = x.Tokens
                        .Where(s => s.Type != Lexer2.TokenType.Whitespace)
                        .FirstOrDefault();
                    // Lines that start with a comment, a preprocessor directive or an invalid
                    // token are skipped, so the insertion lands at the first real code.
                    if (tokenWithStatements.Type != Lexer2.TokenType.Invalid &&
                        tokenWithStatements.Type != Lexer2.TokenType.PreprocessorDirective &&
                        tokenWithStatements.Type != Lexer2.TokenType.Comment)
                    {
                        var p = x.Line as LexerExtensions.LineTextFragment;
                        // A line without a LineTextFragment stops the scan entirely, which leads
                        // to the null result below rather than trying later lines.
                        if (p == null)
                        {
                            break;
                        }
                        var position = p.LineNumber + tokenWithStatements.Start;
                        var bytePosition = source.ToByteOffset(position);
                        log?.Log(string.Format("Injecting function prototypes at fallback location in {0} at byte offset {1} (global char offset {2}, line #{3})...", filePath, bytePosition, position, p.Offset + 1), Constants.Info);
                        return new InjectionPoint { FilePath = filePath, ByteOffset = bytePosition, Content = content };
                    }
                }
                log?.Log("Could not locate any functions in " + filePath, Constants.Info);
                return null;
            }
        }
        catch (Exception ex)
        {
            log?.LogException(ex, "while trying to determine injection point for Arduino function prototypes", ProbeOptions.None);
            return null;
        }
    }
}
