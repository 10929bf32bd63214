/*
 * Splits source text into lines, runs a Lexer2 over each one and turns the resulting tokens into
 * per-token records with positions and text. SplitLines yields LineTokens lazily and threads one
 * lexer state through consecutive lines. IsContinued sets each line's IsTerminated flag, which
 * decides whether SplitLines keeps going and how EnumerateTokens groups directive lines.
 * EnumerateTokens consumes those lines and produces TokenInfo values.
 */
using ZalmeZa.Editor.Coordinates;
using System;
using System.Collections.Generic;

/// <summary>
/// Attribute that stores a single name string.
/// </summary>
public class SymbolNameAttribute : Attribute
{
    public readonly string Name;

    public SymbolNameAttribute(string name)
    {
        Name = name;
    }
}

public static class LexerExtensions
{
    //Splits the text into lines and lexes each of them, carrying the lexer state over to the next line
    public static IEnumerable<LineTokens> SplitLines(this Lexer2 lexer, string text, int startOffset, int stopAt = -1)
    {
        int lineIndex = 0;
        // Passed by ref to every Tokenize call, so a construct left open on one line is still open
        // when the next line is lexed.
        Lexer2.TokenType state = Lexer2.TokenType.Whitespace;
        bool started = false;
        int end;

        for (int offset = 0; offset < text.Length; offset = end, lineIndex++)
        {
            end = text.IndexOf('\n', offset);
            if (end == -1)
                end = text.Length;
            else
                end++;

            bool stopped = false;
            // A stopAt at or before this line's end cuts the line short there and makes this the
            // last line yielded.
            if (stopAt != -1 && stopAt <= end)
            {
                end = stopAt;
                stopped = true;
            }

            int skip = 0;
            if (!started)
            {
                // Lines that end before startOffset (past their line break) are skipped without
                // being lexed, so the lexer state is not carried through them.
                if (startOffset > end || (startOffset == end && text[end - 1] == '\n'))
                    continue;
                // Only the first lexed line can start mid-line. Later lines always begin at their
                // first character.
                skip = startOffset - offset;
                started = true;
            }

            // LineNumber receives the character offset of the line start, and Offset receives the
            // zero-based line index.
            LineTextFragment line = new LineTextFragment(text.Substring(offset, end - offset)) { LineNumber = offset };
            line.Offset = lineIndex;

            Lexer2.Token[] tokens;
            if (skip == 0)
                tokens = lexer.Tokenize(line.Text.TrimEnd('\r', '\n'), ref state, 0);
            else
                tokens = lexer.Tokenize(line.Text.Substring(skip).TrimEnd('\r', '\n'), ref state, 0);

            if (tokens == null)
                tokens = new Lexer2.Token[0];

            // Tokens were lexed from the text after the skipped prefix, so they are shifted back
            // to positions within the full line text.
            if (skip != 0)
            {
                for (int i = 0; i < tokens.Length; i++)
                {
                    tokens[i].Start += skip;
                }
            }

            // IsTerminated is true when the line continues onto the next one.
            line.IsTerminated = IsContinued(line.Text, tokens);
            yield return new LineTokens(line, tokens);

            // Without stopAt, enumeration ends after the first line that does not continue, which
            // covers one logical line including its continuations.
            if (stopped || (stopAt == -1 && !line.IsTerminated))
                yield break;
        }
    }

    //Returns true if the line ends with a backslash or with an unterminated block comment
    public static bool IsContinued(string text, Lexer2.Token[] tokens)
    {
        if (tokens.Length != 0)
        {
            Lexer2.Token last = tokens[tokens.Length - 1];
            // A trailing lone backslash token marks a line continuation.
            if (last.Length == 1 && last.Start < text.Length && text[last.Start] == '\\')
                return true;

            if (last.Type == Lexer2.TokenType.Comment && last.Length >= 2 && last.End <= text.Length && text[last.Start + 1] != '/')
            {
                if (text[last.End - 2] != '*' || text[last.End - 1] != '/')
                    return true;
            }
        }

        return false;
    }

    public static IEnumerable<TokenInfo> EnumerateTokens(this Lexer2 lexer, IEnumerable<LineTokens> lines, bool trimTrivia = false, bool skipDirectives = false)
    {
        bool inDirective = false;
        bool previousContinued = false;

        foreach (LineTokens line in lines)
        {
            // Directive status is decided only at the start of a logical line, so continuation
            // lines inherit it from the line that opened it.
            if (!previousContinued)
                inDirective = line.Tokens.Length != 0 && line.Tokens[0].Type == Lexer2.TokenType.PreprocessorDirective;

            if (!(skipDirectives && inDirective))
            {
                for (int i = 0; i < line.Tokens.Length; i++)
                {
                    // With trimTrivia, comments, whitespace and the final token of a continued
                    // line are dropped.
                    if ((trimTrivia && line.Line.IsTerminated && i == line.Tokens.Length - 1) ||
                        (trimTrivia && (line.Tokens[i].Type == Lexer2.TokenType.Comment || line.Tokens[i].Type == Lexer2.TokenType.Whitespace)))
                        continue;

                    // Prefix covers only the gap after the immediately preceding token. Text of
                    // skipped trivia tokens is not added to it.
                    int prevEnd = 0;
                    if (i > 0)
                        prevEnd = line.Tokens[i - 1].End;

                    if (line.Tokens[i].End > line.Line.Text.Length)
                        throw new Exception("Unexpected token location");

                    yield return new TokenInfo
                    {
                        Line = line.Line,
                        Prefix = line.Line.Text.Substring(prevEnd, line.Tokens[i].Start - prevEnd),
                        Value = line.Line.Text.Substring(line.Tokens[i].Start, line.Tokens[i].Length),
                        IsFirstToken = i == 0,
                        Token = line.Tokens[i],
                        TokenIndex = i
                    };
                }
            }

            previousContinued = line.Line.IsTerminated;
        }
    }

    public class LineText
    {
        public int Offset;
        public readonly string Text;
        public bool IsTerminated;

        public LineText(string text)
        {
            Text = text;
        }

        public override string ToString() { return Text; }
    }

    public class LineTextFragment : LineText
    {
        public int LineNumber;

        public LineTextFragment(string text) : base(text)
        {
        }
    }

    public struct TokenInfo
    {
        public Lexer2.Token Token;
        public LineText Line;
        public string Value;
        public string Prefix;
        public bool IsFirstToken;
        /// <summary>
        /// Column is never assigned in the code shown.
        /// </summary>
        public int Column;
        public int TokenIndex;

        public SourceCoordinates Start
        {
            // The row is the line index that SplitLines stored in Offset. A null Line gives row 0.
            get { return new SourceCoordinates(Line?.Offset ?? 0, Token.Start); }
        }

        public SourceCoordinates End
        {
            get { return new SourceCoordinates(Line?.Offset ?? 0, Token.End); }
        }

        public override string ToString() { return Prefix + Value; }

        public bool HasText
        {
            get { return Value != null; }
        }
    }

    public struct LineTokens
    {
        public LineText Line;
        public Lexer2.Token[] Tokens;

        public LineTokens(LineText line, Lexer2.Token[] tokens)
        {
            Line = line;
            Tokens = tokens;
        }

        public override string ToString() { return Line?.ToString(); }
    }
}
