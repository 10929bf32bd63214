/*
 * Finds coded tracepoint calls in lexed source lines and turns each into a TokenDerivedTag of kind
 * CodedTracepoint. Comments and whitespace are skipped. A recognized tracepoint identifier
 * followed by an opening bracket is required. The rest of the line's tokens are then split into
 * comma-separated arguments to pick out the name and the state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Controls;
using Dravidor.GUI.Portable.Controls.Specialized;
using Dravidor.GUI.Portable.Tools;
using System.Windows;
using CppProjectEngine.BackgroundScanner;

internal class TracepointTagScanner : ITagScanner
{
    public string Kind
    {
        get
        {
            return "CodedTracepoint";
        }
    }

    /// <summary>
    /// Tags come back in input line order, and lines that do not start with a tracepoint call add
    /// nothing.
    /// </summary>
    public TokenDerivedTag[] ScanTags(LexerExtensions.LineTokens[] lines)
    {
        List<TokenDerivedTag> results = new List<TokenDerivedTag>();

        foreach(var line in lines)
        {
            var tokens = line.Tokens;
            string id = null, bracket = null;

            for (int i = 0; i < tokens.Length; i++)
                if (tokens[i].Type != Lexer2.TokenType.Comment && tokens[i].Type != Lexer2.TokenType.Whitespace)
                {
                    if (id == null)
                    {
                        id = tokens[i].GetText(line.Line.Text);
                        // Any other first token ends the scan of this line with no tag.
                        if (tokens[i].Type != Lexer2.TokenType.Identifier || !Tracepoint.IsTracepoint(id))
                            break;
                    }
                    else if (bracket == null)
                    {
                        bracket = tokens[i].GetText(line.Line.Text);
                        if (tokens[i].Type != Lexer2.TokenType.Bracket || bracket != "(")
                            break;

                        int tagNameArgIndex = -1;
                        // A tagNameArgIndex of -1 never matches, because argIndex starts at 0 and
                        // only grows. So by default the first argument is the state and no name is
                        // taken.
                        int stateNameArgIndex = 0;

                        bool requiresAddress;
                        // For markers that need an address, argument 0 becomes the name and
                        // argument 1 the state.
                        if(Tracepoint.Markers.TryParseMarker(id, out requiresAddress) && requiresAddress)
                        {
                            tagNameArgIndex = 0; stateNameArgIndex = 1;
                        }

                        string tagName = null;
                        string stateName = null;

                        List<string> rawTokens = new List<string>() { id, bracket };
                        int argIndex = 0;

                        for (int j = i + 1; j < tokens.Length; j++)
                            if (tokens[j].Type != Lexer2.TokenType.Comment && tokens[j].Type != Lexer2.TokenType.Whitespace)
                            {
                                string raw = tokens[j].GetText(line.Line.Text);
                                rawTokens.Add(raw);
                                // Commas only advance the argument counter. Appending to null
                                // gives just the token text, so a name or state stays null when
                                // its argument has no tokens.
                                if (tokens[j].Type == Lexer2.TokenType.Operator && raw == ",")
                                    argIndex++;
                                else if (argIndex == tagNameArgIndex)
                                    tagName += raw;
                                else if (argIndex == stateNameArgIndex)
                                    stateName += raw;
                            }

                        // Summary joins the significant tokens with no separators, and surrounding
                        // double quotes are trimmed from the name.
                        results.Add(new TokenDerivedTag()
                        {
                            ZeroBasedLineNumber = line.Line.Offset,
                            Summary = string.Join("", rawTokens.ToArray()),
                            PrimaryState = stateName,
                            ExplicitName = tagName == null ? null : tagName.Trim('"'),
                        });
                        // At most one tag is produced per line.
                        break;
                    }
                }
        }

        return results.ToArray();
    }
}
