/*
 * Answers editor parse requests for a CMake buffer. Goto requests take a separate path that reads
 * the identifier under the caret on the main thread and asks the project for that variable's
 * defining file and line. Every other request lexes the whole text once. That pass builds a
 * flattened token list, records () and [] pairs when a full parse is asked for, and records
 * collapsible regions for runs of three or more consecutive comment tokens on Check requests. The
 * tokens and the caret offset then go into a CMakeCompletionSource, which later serves completion,
 * hover and definition lookups.
 */
using System;
using System.Collections.Generic;
using Dravidor.LanguageServices.Interfaces;
using ZalmeZa.Editor.Coordinates;
using CyraTecImpl.CMake;

internal class CMakeParser : ParseRequestHandlerBase
{
    private readonly CMakeLanguageService _Service;
    /// <summary>
    /// One lexer instance is reused for every request this parser handles.
    /// </summary>
    private CMakeLexer _Lexer = new CMakeLexer();

    public CMakeParser(CMakeLanguageService service)
    {
        _Service = service;
    }

    /// <summary>
    /// Brace pairs are collected only when fullParseNeeded, and outlining only for Check requests;
    /// otherwise those result fields come back null.
    /// </summary>
    public ParseResults ParseTokens(ParseContext2 request, bool fullParseNeeded)
    {
        if (request.Reason == ParseReasonWrapper.Goto)
            return ResolveGotoTarget(request);

        var source = request.Source.Text;
        List<ParseResultItem> pairs = fullParseNeeded ? new List<ParseResultItem>() : null;
        List<HiddenRegionDescriptor> outlines = request.Reason == ParseReasonWrapper.Check ? new List<HiddenRegionDescriptor>() : null;
        // Lexing always starts from the beginning-of-line state because the whole text is parsed
        // from offset 0.
        CMakeLexer.TokenType oldState = CMakeLexer.TokenType.BeginningOfLine;
        List<CMakeLexer.Token> filtered = new List<CMakeLexer.Token>();
        Stack<int> pp = new Stack<int>();
        int tokenOutliningStart = -1, tokenOutliningEnd = 0;
        int currentSectionLength = 0;

        foreach (var token in _Lexer.Parse(source, ref oldState))
        {
            // A run spans from the first comment's start to the last comment's end, and
            // currentSectionLength counts its comment tokens.
            if (token.Type == CMakeLexer.TokenType.Comment)
            {
                if (tokenOutliningStart == -1)
                    tokenOutliningStart = token.StartOfToken;
                tokenOutliningEnd = token.EndOfToken;
                currentSectionLength++;
            }
            else
            {
                // A comment run is emitted here when a non-comment token follows; a run that
                // reaches end of file is emitted after the loop.
                if (currentSectionLength >= 3 && outlines != null)
                {
                    var outliningEntry = new HiddenRegionDescriptor()
                    {
                        Range = new SourceRange(((ITextPositionMapper)request.Buffer).PositionOf(tokenOutliningStart), ((ITextPositionMapper)request.Buffer).PositionOf(tokenOutliningEnd)),
                        CollapsedText = "# ...",
                    };
                    outlines.Add(outliningEntry);
                }

                currentSectionLength = 0;
                tokenOutliningStart = -1;
            }

            // These token kinds go to the lexer's unpacking step, which appends to filtered
            // itself; other kinds are added unchanged.
            if (token.Type == CMakeLexer.TokenType.BracketBlock || token.Type == CMakeLexer.TokenType.QuotedString || token.Type == CMakeLexer.TokenType.Identifier || token.Type == CMakeLexer.TokenType.HerdocBlock)
            {
                _Lexer.UnpackTokenIfNecessary(source, token, filtered);
            }
            else
            {
                filtered.Add(token);
                // Each opening brace pushes its offset. A closing brace is compared only with the
                // latest unmatched opening one, and the stack is popped only when they form () or
                // [].
                if (pairs != null && token.Type == CMakeLexer.TokenType.BracketOrBrace && CMakeLexer.IsOpeningBrace(source[token.StartOfToken]))
                    pp.Push(token.StartOfToken);
                else if (pairs != null && pp.Count > 0 && token.Type == CMakeLexer.TokenType.BracketOrBrace)
                {
                    // Starting from "" makes this string concatenation; adding two chars directly
                    // would give an int.
                    string braces = "" + source[pp.Peek()] + source[token.StartOfToken];

                    if (braces == "()" || braces == "[]")
                    {
                        // Each side of a pair is a one-character range at its brace, e.g. "(a)"
                        // yields the "(" and the ")".
                        var start = new SpanSnapshot();
                        var end = new SpanSnapshot();
                        var coordinates = ((ITextPositionMapper)request.Buffer).PositionOf(pp.Peek());
                        start.Line = coordinates.Line;
                        start.CharOffset = coordinates.CharOffset;
                        start.ExtendRight(1);
                        coordinates = ((ITextPositionMapper)request.Buffer).PositionOf(token.StartOfToken);
                        end.Line = coordinates.Line;
                        end.CharOffset = coordinates.CharOffset;
                        end.ExtendRight(1);
                        pp.Pop();
                        pairs.Add(new ParseResultItem(new SourceRange[] { start.ToRange(), end.ToRange() }));
                    }
                }
            }
        }

        // A comment run reaching the end of the file has no following token to flush it, so it is
        // emitted here.
        if (currentSectionLength >= 3 && outlines != null)
        {
            outlines.Add(new HiddenRegionDescriptor()
            {
                Range = new SourceRange(((ITextPositionMapper)request.Buffer).PositionOf(tokenOutliningStart), ((ITextPositionMapper)request.Buffer).PositionOf(tokenOutliningEnd)),
                CollapsedText = "# ...",
            });
        }

        // The caret becomes an absolute text offset, which the completion source compares with
        // token offsets.
        int currentIdentifier = ((ITextOffsetMapper)request.Buffer).OffsetOf(request.Source.Position);
        return new ParseResults(new CMakeCompletionSource(source, filtered.ToArray(), currentIdentifier, request.Source.FileName, _Service))
        {
            BracePairs = pairs?.ToArray(),
            Outlining = outlines,
        };
    }

    /// <summary>
    /// Returns a result only when the file maps to a project and that project reports a defining
    /// file and line for the word; any exception gives the default result.
    /// </summary>
    public ParseResults ResolveGotoTarget(ParseContext2 request)
    {
        try
        {
            var context = ExtensionHost.RunInMainThread(() =>
            {
                var result = default(LookupResult);
                result.Project = _Service.TryGetProjectForCMakeFile(request.Source.FileName) as VGProjectItem;
                if (result.Project != null)
                {
                    var lineText = TextEditing.GetLineText((ITextBuffer)request.Buffer, request.Source.Position.Line);
                    if (lineText != null)
                    {
                        // The caret is clamped to the last character, then widened left and right
                        // over identifier characters, so a caret anywhere inside a word selects
                        // the whole word.
                        var startOfToken = Math.Min(request.Source.Position.CharOffset, lineText.Length - 1);
                        while (startOfToken > 0 && CMakeLexer.IsIdentifierPart(lineText[startOfToken - 1]))
                            startOfToken--;
                        int endOfToken = startOfToken;
                        while (endOfToken < lineText.Length && CMakeLexer.IsIdentifierPart(lineText[endOfToken]))
                            endOfToken++;
                        result.Name = lineText.Substring(startOfToken, endOfToken - startOfToken);
                    }
                }
                return result;
            });
            if (context.Project == null || context.Name == null)
                return default(ParseResults);

            if (context.Project.TryGetInfoForVariable(context.Name, out string filePath, out int line))
                return new ParseResults() {GotoWrapper = new NameQuickInfoSource(filePath, line)};

        }
        catch
        {
        }


        return default(ParseResults);
    }

    /// <summary>
    /// Always points at column 0 of the stored line, with a zero-length range; the line counter is
    /// not used.
    /// </summary>
    private class NameQuickInfoSource : GoToResult
    {
        private readonly string _FileName;
        private readonly int _Line;

        public NameQuickInfoSource(string file, int line)
        {
            _FileName = file;
            _Line = line;
        }

        public NavigationLocation GetDefinitionLocation(LineCounter lineCounter)
        {
            return new NavigationLocation(_FileName, SourceRange.MakeSingleLine(_Line, 0, 0), null);
        }
    }

    /// <summary>
    /// Carries the project and word out of the main-thread lambda as one value.
    /// </summary>
    private struct LookupResult
    {
        public string Name;
        public VGProjectItem Project;
    }
}
