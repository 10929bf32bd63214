/*
 * Registers the CMake language with the editor and parses CMake text. CMakeLanguageService holds
 * the token colours, comment settings and the CMakeParser, and hands out a tokenizer that colours
 * single lines. The parser lexes the whole document and produces bracket scopes and, on Check
 * parses, collapsible runs of line comments. It also builds a CMakeCompletionSource at the caret,
 * which later answers completion, hover and go-to queries. Go-to requests skip lexing and ask the
 * project containing the file for the word under the caret. Project lookups use the wrapper passed
 * to OnWrapperAttached, so that call must come first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.LanguageServices.Interfaces;
using ZalmeZa.Editor.Coordinates;
using CyraTecImpl.CMake;

namespace CyraTecImpl.CMake
{
    [System.Runtime.InteropServices.Guid("0B2BFC6E-BEAA-47D9-9AF0-8207B55E6950")]
    class CMakeLanguageService : ExpressionResolver, ExtraImageSource, IDisposable, ILanguageServiceExtensions
    {
        public const string ServiceName = "CMake";
        public const string Extension = ".cmake";

        readonly IParser _Parser;
        readonly CommentSettings _Commenter;
        readonly ColorableItem2[] _ColorableItems;

        public bool SupportsSecondaryParsingThread
        {
            get
            {
                return false;
            }
        }

        public IDisposable SuppressTopLevelBarChanges()
        {
            return null;
        }

        private void RegisterColor(CMakeTokenColor color, string name, ColorRole foreground, ColorRole background, ColorFontStyle fontFlags = ColorFontStyle.Normal, string sourceVsColor = null, System.Drawing.Color fullForeColor = default(System.Drawing.Color), System.Drawing.Color fullBackColor = default(System.Drawing.Color))
        {
            // Slots are indexed by enum value minus one because CMakeTokenColor starts at 1. The
            // array has one slot per enum member, so Text lands in slot 0 and
            // VariableReferenceInString in slot 5.
            _ColorableItems[(int)color - 1] = new ColorableItem2(name, name, foreground, background, fullForeColor, fullBackColor, fontFlags, sourceVsColor, null, null);
        }

        public ILogger DebugLogger { get; } = Diagnostics2.Log;

        public CMakeLanguageService(bool isDarkTheme)
        {
            _Parser = new CMakeParser(this);
            _Commenter = new CommentSettings() { LineStart = "#", UseLineComments = true };
            _ColorableItems = new ColorableItem2[Enum.GetValues(typeof(CMakeTokenColor)).Length];
            RegisterColor(CMakeTokenColor.Text, "Identifier", ColorRole.PlainTextForeground, ColorRole.Background);
            RegisterColor(CMakeTokenColor.Keyword, "Keyword", ColorRole.Blue, ColorRole.Background);
            RegisterColor(CMakeTokenColor.Comment, "Comment", ColorRole.DarkGreen, ColorRole.Background);
            RegisterColor(CMakeTokenColor.String, "String", ColorRole.Maroon, ColorRole.Background);

            // Both variable reference entries share this background, chosen by theme.
            System.Drawing.Color bg = isDarkTheme ? System.Drawing.Color.FromArgb(0x59, 0x59, 0x3b) : System.Drawing.Color.FromArgb(0xfd, 0xfb, 0xac);
            RegisterColor(CMakeTokenColor.VariableReference, "CMake Variable Reference", ColorRole.PlainTextForeground, ColorRole.Yellow, ColorFontStyle.Normal, null, System.Drawing.Color.Empty, bg);
            RegisterColor(CMakeTokenColor.VariableReferenceInString, "CMake Variable Reference in Literal", ColorRole.Maroon, ColorRole.Yellow, ColorFontStyle.Bold, null, System.Drawing.Color.Empty, bg);
        }

        public IParser Parser { get { return _Parser; } }
        public CommentSettings Commenter { get { return _Commenter; } }

        public ColorableItem2[] ColorableItems { get { return _ColorableItems; } }

        public ITokenizer GetTokenizer()
        {
            return new CMakeTokenizer();
        }

        public string Name
        {
            get
            {
                return ServiceName;
            }
        }

        public string FormatFilterList
        {
            get
            {
                return "CMake files (*.cmake)\n*.cmake\n";
            }
        }

        public ISourceFile CreateSourceFileExtension(IDocumentHandle2 context)
        {
            return null;
        }

        public void Dispose()
        {

        }

        public bool SupportsExtendedCompletionInterfaces {  get { return true; } }

        public IServiceHost OuterService { get; private set; }

        public void OnWrapperAttached(VisualGdbLanguageService wrapper)
        {
            OuterService = wrapper;
        }

        public ExtraImageEnum[] ExtraImageEnumsForImageList { get; }

        public bool SupportAutoBracesAroundSelection {  get { return false; } }

        public IImageListProvider ImageListProvider { get { return null; } }

        public ICodeMapBackend CodeMapBackend { get { return null; } }

        public AdaptiveReparseOptions AdaptiveReparseSettings => default(AdaptiveReparseOptions);

        public bool ShouldCancelParse(ParseReasonWrapper reason)
        {
            // From IdeVersion 16 on, quick info and the completion-related reasons below return
            // true; every other reason, and older versions, return false.
            if (AppHost.ActionRunner.IdeVersion >= 16)
            {
                if (reason == ParseReasonWrapper.QuickInfo)
                    return true;
                switch (reason)
                {
                    case ParseReasonWrapper.MemberSelect:
                    case ParseReasonWrapper.DisplayMemberList:
                    case ParseReasonWrapper.MemberSelectAndHighlightBraces:
                    case ParseReasonWrapper.CompleteWord:
                        return true;
                }
            }

            return false;
        }

        public void ReportException(Exception ex, bool reportToLogger)
        {
        }

        public object TryGetProjectForCMakeFile(string fileName)
        {
            // OuterService is set only by OnWrapperAttached, which must run before this.
            return OuterService.GetProjectDocument(fileName);
        }

        /// <summary>
        /// Finds an "ENV{...}" reference around index, with end one past its '}'. It matches only
        /// when the first '}' after "ENV{" is also the first '}' after index, and the character
        /// before "ENV" is not an identifier character. Example: in "${ENV{PATH}}" with index
        /// inside PATH, start is 2 and end becomes 11, covering "ENV{PATH}", provided '{' is not an
        /// identifier character.
        /// </summary>
        public bool TryGetFullExpression(string line, int index, out int start, out int end)
        {
            start = end = 0;

            // Any exception from the searches, such as an index outside the line, ends in false.
            try
            {
                start = line.LastIndexOf("ENV{", index, StringComparison.InvariantCultureIgnoreCase);
                end = line.IndexOf('}', index);

                if (start != -1 && end != -1 && line.IndexOf('}', start) == end)
                {
                    if (start == 0 || !CMakeLexer.IsIdentifierChar(line[start - 1]))
                    {
                        end = end + 1;
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Used as numeric token colours by CMakeTokenizer; value n maps to ColorableItems slot n -
        /// 1.
        /// </summary>
        public enum CMakeTokenColor
        {
            Text = 1,
            Keyword = 2,
            Comment = 3,
            String = 4,
            VariableReference = 5,
            VariableReferenceInString = 6,
        }
    }
}

class CMakeParser : IParser
{
    readonly CMakeLanguageService _Service;
    CMakeLexer _Lexer = new CMakeLexer();

    public CMakeParser(CMakeLanguageService service)
    {
        _Service = service;
    }

    /// <summary>
    /// Goto requests take a separate path. Other requests lex the whole text once. Argument-like
    /// tokens are replaced by their variable-reference pieces, and bracket tokens feed a stack that
    /// pairs openers with closers when collectScopes is set. The caret is turned into a text offset
    /// so that the returned completion source can find its token.
    /// </summary>
    public ParseResult Parse(IParseRequest request, bool collectScopes)
    {
        if (request.Reason == ParseReasonWrapper.Goto)
            return ParseGoto(request);

        string text = request.Input.Text;
        IPositionProvider positions = (IPositionProvider)request.Handler;
        List<ScopeInfo> scopes = collectScopes ? new List<ScopeInfo>() : null;
        List<OutlineNode> diagnostics = request.Reason == ParseReasonWrapper.Check ? new List<OutlineNode>() : null;
        // The whole document is lexed from its start, so the lexer begins in its default state.
        CMakeLexer.TokenType lexerState = default(CMakeLexer.TokenType);
        List<CMakeLexer.Token> tokens = new List<CMakeLexer.Token>();
        Stack<int> openBrackets = new Stack<int>();
        int commentBlockStart = -1;
        int commentBlockEnd = 0;
        int commentLineCount = 0;

        foreach (CMakeLexer.Token token in _Lexer.Tokenize(text, ref lexerState))
        {
            if (token.Type == CMakeLexer.TokenType.LineComment)
            {
                if (commentBlockStart == -1)
                    commentBlockStart = token.Start;
                commentBlockEnd = token.End;
                commentLineCount++;
            }
            else
            {
                // A run of three or more consecutive line comments is reported as a "# ..."
                // diagnostic spanning the run, and only on Check parses. A run that is still open
                // when the file ends is reported after the loop.
                if (commentLineCount >= 3 && diagnostics != null)
                {
                    diagnostics.Add(new OutlineNode
                    {
                        source_range = new SourceRange(positions.GetCoordinates(commentBlockStart), positions.GetCoordinates(commentBlockEnd)),
                        collapsed = "# ..."
                    });
                }
                commentLineCount = 0;
                commentBlockStart = -1;
            }

            if (token.Type == CMakeLexer.TokenType.QuotedStringContinuation || token.Type == CMakeLexer.TokenType.QuotedString || token.Type == CMakeLexer.TokenType.Argument || token.Type == CMakeLexer.TokenType.BracketArgument)
            {
                _Lexer.SplitVariableReferences(text, token, tokens);
                // Split pieces skip the bracket handling below.
                continue;
            }

            tokens.Add(token);
            if (scopes == null || token.Type != CMakeLexer.TokenType.Bracket)
                continue;

            if (CMakeLexer.IsOpeningBracket(text[token.Start]))
            {
                openBrackets.Push(token.Start);
            }
            else if (openBrackets.Count > 0)
            {
                char closing = text[token.Start];
                char opening = text[openBrackets.Peek()];
                if (opening == '(' && closing == ')' || opening == '[' && closing == ']')
                {
                    SourceSpan openingSpan = new SourceSpan();
                    SourceSpan closingSpan = new SourceSpan();

                    SourceCoordinates coordinates = positions.GetCoordinates(openBrackets.Peek());
                    openingSpan.StartLine = coordinates.Line;
                    openingSpan.StartColumn = coordinates.CharOffset;
                    openingSpan.SetLength(1);

                    coordinates = positions.GetCoordinates(token.Start);
                    closingSpan.StartLine = coordinates.Line;
                    closingSpan.StartColumn = coordinates.CharOffset;
                    closingSpan.SetLength(1);

                    openBrackets.Pop();
                    // Each scope is the pair of one-character ranges for an opener and its closer.
                    scopes.Add(new ScopeInfo(new SourceRange[] { openingSpan.ToSourceRange(), closingSpan.ToSourceRange() }));
                }
            }
        }

        if (commentLineCount >= 3 && diagnostics != null)
            diagnostics.Add(new OutlineNode { source_range = new SourceRange(positions.GetCoordinates(commentBlockStart), positions.GetCoordinates(commentBlockEnd)), collapsed = "# ..." });

        int caretOffset = ((ISourceDocument)request.Handler).GetPositionOf(request.Input.Caret);
        return new ParseResult(new CMakeCompletionSource(text, tokens.ToArray(), caretOffset, request.Input.FileName, _Service))
        {
            Scopes = scopes?.ToArray(),
            Diagnostics = diagnostics
        };
    }

    /// <summary>
    /// A missing project, a missing word, no definition found, or any exception all give an empty
    /// result.
    /// </summary>
    public ParseResult ParseGoto(IParseRequest request)
    {
        try
        {
            // FindProject runs through AppHost.Invoke, which returns its result here.
            LookupResult lookup = AppHost.Invoke<LookupResult>(() => FindProject(request));
            if (lookup.Project == null || lookup.Text == null)
                return default(ParseResult);

            string fileName;
            int line;
            if (lookup.Project.TryFindDefinition(lookup.Text, out fileName, out line))
                return new ParseResult { Symbols = new SymbolDefinition(fileName, line) };
        }
        catch
        {
        }
        return default(ParseResult);
    }

    LookupResult FindProject(IParseRequest request)
    {
        LookupResult result = default(LookupResult);
        result.Project = _Service.TryGetProjectForCMakeFile(request.Input.FileName) as CMakeProject;
        if (result.Project != null)
        {
            string line = SourceRangeExtensions.GetLineText((ISourceDocument)request.Handler, request.Input.Caret.Line);
            if (line != null)
            {
                // The caret is clamped to the last character, so a caret at the line's end still
                // finds the word before it; the scan then walks both ways over identifier
                // characters. Example: for "  target(x)" with the caret at 5, start moves back to
                // 2 and end forward to 8, giving "target", if letters count as identifier
                // characters.
                int start = Math.Min(request.Input.Caret.CharOffset, line.Length - 1);
                while (start > 0 && CMakeLexer.IsIdentifierChar(line[start - 1]))
                    start--;

                int end = start;
                while (end < line.Length && CMakeLexer.IsIdentifierChar(line[end]))
                    end++;

                result.Text = line.Substring(start, end - start);
            }
        }
        return result;
    }

    /// <summary>
    /// Go-to target from ParseGoto, always at column 0 of the stored line.
    /// </summary>
    class SymbolDefinition : IGoToProvider
    {
        readonly string _FileName;
        readonly int _Line;

        public SymbolDefinition(string fileName, int line)
        {
            _FileName = fileName;
            _Line = line;
        }

        public GoToOutcome GetDefinition(IGoToRequest request)
        {
            return new GoToOutcome(_FileName, SourceRange.MakeSingleLine(_Line, 0, 0), null);
        }
    }

    struct LookupResult
    {
        public string Text;
        public CMakeProject Project;
    }
}
