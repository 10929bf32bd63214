/*
 * Answers editor completion, hover and go-to-definition queries for one CMake text at one caret
 * offset. The constructor makes a single pass over the lexer tokens. It finds the first token that
 * ends at or after the caret and records each top-level command call, meaning a name followed by a
 * parenthesized list. GetResult, LocateSource and GetDefinition only read these precomputed
 * fields. Variable suggestions and hover text come from the project's cache entries when a project
 * is found for the file, and otherwise from the set() calls recorded here.
 */
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Suggestions;
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.Backend.Subsystems.Build.CMake;
using ZalmeZa.Tools;
using CyraTecImpl.CMake;

class CMakeCompletionSource : SemanticTokenSet, ISourceLocator, IGoToProvider
{
    readonly string _SourceCode;
    readonly CMakeLexer.Token[] _Tokens;
    /// <summary>
    /// Top-level calls whose closing ')' was seen, in source order; a call still open when the
    /// tokens run out is not added.
    /// </summary>
    List<SetCommand> _NestedContexts;
    /// <summary>
    /// Index of the first token whose End is at or past the caret offset, or -1 when the caret lies
    /// after every token; each query method then returns an empty result.
    /// </summary>
    readonly int _TokenIndexAfterPosition;
    readonly int _TextIndexAfterPosition;
    /// <summary>
    /// Parenthesis level in effect just before that token, so a caret on a call's opening '(' still
    /// reads 0.
    /// </summary>
    readonly int _RecursionDepthAtTokenIndex;
    readonly string _FileName;
    readonly CMakeLanguageService _Service;

    /// <summary>
    /// Caret tracking and call detection share one loop, and the level is updated after the caret
    /// check and clamped at 0. Example: for "set(FOO bar)" the call starts at "set", because it is
    /// at level 0 and the next token is '('. The '(' raises the level to 1, so
    /// recursionDepthForPosition is 1. The final ')' brings the level back to 0, which equals 1 -
    /// 1, so EndIndex is set and the call is stored. A ')' closing an inner group only returns the
    /// level to 1 and is passed over.
    /// </summary>
    public CMakeCompletionSource(string files, CMakeLexer.Token[] tokens, int position, string fileName, CMakeLanguageService service)
    {
        _Service = service;
        _SourceCode = files;
        _Tokens = tokens;
        _FileName = fileName;

        List<SetCommand> nestedContexts = new List<SetCommand>();
        int currentNestingLevel = 0;
        SetCommand nestedContext = null;

        int recursionDepthForPosition = 0;
        _TokenIndexAfterPosition = -1;
        _TextIndexAfterPosition = position;

        for (int i = 0; i < _Tokens.Length; ++i)
        {
            if (_TokenIndexAfterPosition == -1 && _Tokens[i].End >= position)
            {
                _TokenIndexAfterPosition = i;
                _RecursionDepthAtTokenIndex = currentNestingLevel;
            }

            if (_Tokens[i].Type == CMakeLexer.TokenType.Bracket)
            {
                if (CMakeLexer.IsOpeningBracket(_SourceCode[_Tokens[i].Start]))
                    currentNestingLevel++;
                else if ((currentNestingLevel -= 1) < 0)
                    currentNestingLevel = 0;
            }

            if (nestedContext == null && currentNestingLevel == 0 && _Tokens[i].Type == CMakeLexer.TokenType.Argument)
            {
                if (i < _Tokens.Length - 1 && _SourceCode[_Tokens[i + 1].Start] == '(')
                {
                    nestedContext = new SetCommand() { StartIndex = i, ValueIndex = i + 1, Name = _SourceCode.Substring(_Tokens[i].Start, _Tokens[i].Length()) };
                    recursionDepthForPosition = currentNestingLevel + 1;
                }
            }
            else
            {
                if (nestedContext != null && _SourceCode[_Tokens[i].Start] == ')')
                {
                    if (currentNestingLevel == recursionDepthForPosition - 1)
                    {
                        nestedContext.EndIndex = i;
                        nestedContexts.Add(nestedContext);
                        nestedContext = null;
                    }
                }
            }
        }
        _NestedContexts = nestedContexts;
    }

    string GetTextForToken(int tok, bool toLower = false)
    {
        // Out-of-range indexes, including -1 or ValueIndex + 1 past the end, give null instead of
        // throwing, so callers can probe neighbouring tokens.
        if (tok < 0 || tok >= _Tokens.Length)
            return null;
        int begin = _Tokens[tok].Start;
        int end = _Tokens[tok].End;
        if (end > _SourceCode.Length)
            return null;

        string txt = _SourceCode.Substring(begin, end - begin);
        // Inside unquoted arguments a backslash-escaped space becomes a plain space.
        if (_Tokens[tok].Type == CMakeLexer.TokenType.Argument)
            txt = txt.Replace("\\ ", " ");
        if (toLower)
            txt = txt.ToLower();

        return txt;
    }

    /// <summary>
    /// Picks one suggestion set by caret position: variable names inside a variable reference
    /// token, command names at top level outside any call, or target names just inside
    /// target_link_libraries(. Any other position yields a result with an empty list.
    /// </summary>
    public CompletionResult GetResult(TextDocument2 context, SourceCoordinates position)
    {
        List<ILimitBase> items = new List<ILimitBase>();
        int recDepth = -1;
        if (_TokenIndexAfterPosition == -1)
            return default(CompletionResult);

        GeneralizedSymbolType iconType = SymbolKind.Keyword.ToSymbolType();

        // recDepth becomes the token index of the command name when the caret is on a top-level
        // call's '(' or directly after it, and stays -1 otherwise. Example: in "set(FOO", a caret
        // right after '(' lands on the '(' token at depth 0, giving 0. A caret inside FOO lands on
        // FOO at depth 1 with "(" just before it, which also gives 0.
        if (_RecursionDepthAtTokenIndex == 0 && GetTextForToken(_TokenIndexAfterPosition) == "(")
            recDepth = _TokenIndexAfterPosition - 1;
        else if (_RecursionDepthAtTokenIndex == 1 && GetTextForToken(_TokenIndexAfterPosition - 1) == "(")
            recDepth = _TokenIndexAfterPosition - 2;

        if (_Tokens[_TokenIndexAfterPosition].Type == CMakeLexer.TokenType.VariableReference || _Tokens[_TokenIndexAfterPosition].Type == CMakeLexer.TokenType.VariableReferenceInString)
        {
            string txt = GetTextForToken(_TokenIndexAfterPosition);
            int offsetInToken = _TextIndexAfterPosition - _Tokens[_TokenIndexAfterPosition].Start;
            if (txt == null || offsetInToken <= 0 || offsetInToken > txt.Length)
                return default(CompletionResult);

            char currentChar = txt[offsetInToken - 1];

            bool endsHere = (offsetInToken == txt.Length);

            bool skipSuggestions = false;
            string prefix = "";
            string suffix = "";
            // The character before the caret decides the wrapping. A "$" at the token's end gets
            // "${" and "}" around each name. After "{", only "}" is added, and only if the token
            // lacks one. A caret just past a closing "}", or between "$" and more text, gets no
            // suggestions. Anywhere else the bare name is inserted. The filter text stays the bare
            // name so that typed characters still match.
            if (currentChar == '$')
            {
                if (endsHere)
                {
                    prefix = "${";
                    suffix = "}";
                }
                else
                { //${_TOKEN_HEAR}
                    skipSuggestions = true;
                }
            }
            else if (currentChar == '{')
            {
                if (!txt.EndsWith("}"))
                {//${TOKEN_HERE _TOKEN_HEAR}
                    suffix = "}";
                }
            } else if (endsHere && currentChar == '}')
            {
                skipSuggestions = true;
            }

            if (!skipSuggestions)
            {
                // Project cache entries replace this file's set() names rather than joining them,
                // but the built-in variables below are appended in both cases.
                BSPEngine.PropertyDictionary.KeyValue[] data = (_Service.TryGetProjectForCMakeFile(_FileName) as CMakeProject)?.CacheEntries;

                if (data != null)
                {
                    foreach (var v in data)
                    {
                        CompletionItemBase item = new CompletionItemBase(prefix + v.Key + suffix, iconType);
                        item.SetFilterText(v.Key);
                        item.SetToolTip(v.Key + " = " + v.Value);
                        items.Add(item);
                    }
                }
                else foreach (SetCommand ctx in _NestedContexts)
                {
                    if (ctx.Name.ToLower() == "set")
                    {
                        string name = GetTextForToken(ctx.ValueIndex + 1);
                        if (name != null)
                        {
                            CompletionItemBase item = new CompletionItemBase(prefix + name + suffix, iconType);
                            item.SetFilterText(name);
                            items.Add(item);
                        }
                    }
                }

                CMakeData allData = KnownDataFiles.CMakeData.Value;
                if (allData != null && allData.BuiltInVariables != null)
                {
                    foreach (CMakeData.Variable var in allData.BuiltInVariables)
                    {
                        CompletionItemBase item = new CompletionItemBase(prefix + var.Name + suffix, iconType);
                        item.SetFilterText(var.Name);
                        items.Add(item);
                    }
                }
            }
        }
        else if (recDepth == -1)
        {
            if (_RecursionDepthAtTokenIndex == 0)
            {
                CMakeData allData = KnownDataFiles.CMakeData.Value;

                if (allData != null && allData.Commands != null)
                {
                    foreach (CMakeData.Command c in allData.Commands)
                    {
                        CompletionItemBase item = new CompletionItemBase(c.Name, iconType);
                        item.SetFilterText(c.Name);
                        items.Add(item);
                    }
                }
            }
        }
        else if (IsTargetLinkLibraries(GetTextForToken(recDepth, true)))
        {
            foreach (SetCommand ctx in _NestedContexts)
            {
                string name = ctx.Name.ToLower();

                if (name == "add_executable" || name == "add_library")
                {
                    string listName = GetTextForToken(ctx.ValueIndex + 1);

                    CompletionItemBase item = new CompletionItemBase(listName, iconType);
                    item.SetFilterText(listName);
                    items.Add(item);
                }
            }
        }

        return new CompletionResult(new StaticCompletionList(items), position, null, null, null, default(TriggerState));
    }

    public static bool IsTargetLinkLibraries(string command)
    {
        // A null command gives false, so the null from an out-of-range GetTextForToken is
        // accepted.
        return command != null && command.ToLower() == "target_link_libraries";
    }

    string GetVariableNameForToken()
    {
        if (_TokenIndexAfterPosition != -1)
        {
            if (_Tokens[_TokenIndexAfterPosition].Type == CMakeLexer.TokenType.VariableReference || _Tokens[_TokenIndexAfterPosition].Type == CMakeLexer.TokenType.VariableReferenceInString)
            {
                string s = GetTextForToken(_TokenIndexAfterPosition);
                if (s != null)
                    return s.ToLower().Trim(new char[] { '$', '{', '}' });
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the first set() call, in source order, whose name token matches the reference under
    /// the caret case-insensitively; it returns null when the caret is not on a reference or no
    /// set() names it.
    /// </summary>
    SetCommand GetAssignmentForVariable()
    {
        string variableName = GetVariableNameForToken();
        if (variableName != null)
        {
            foreach (SetCommand ctx in _NestedContexts)
            {
                if (ctx.Name.ToLower() != "set")
                    continue;

                if (GetTextForToken(ctx.ValueIndex + 1, true) == variableName)
                    return ctx;
            }
        }
        return null;
    }

    public GoToOutcome GetDefinition(IGoToRequest request)
    {
        SetCommand ctx = GetAssignmentForVariable();
        if (ctx != null)
        {
            // The jump target is the variable name token inside the set() call, over its full
            // length.
            SourceCoordinates coordinates = ((IPositionProvider)request).GetCoordinates(_Tokens[ctx.ValueIndex + 1].Start);
            return new GoToOutcome(_FileName, coordinates.ToRange(_Tokens[ctx.ValueIndex + 1].Length()), null);
        }
        return default(GoToOutcome);
    }

    public KeyValuePair<string, SourceRange> LocateSource(IPositionProvider codeFiles)
    {
        BSPEngine.PropertyDictionary.KeyValue[] data = (_Service.TryGetProjectForCMakeFile(_FileName) as CMakeProject)?.CacheEntries;

        if (data != null)
        {
            string variableName = GetVariableNameForToken()?.ToLower();
            if (variableName != null)
            {
                BSPEngine.PropertyDictionary.KeyValue variableData = data.FirstOrDefault(variable => variable.Key?.ToLower() == variableName);
                // A KeyValue with a null Key means no entry matched, so the lookup falls through
                // to the set() search below.
                if (variableData.Key != null)
                {
                    SourceCoordinates sourceCoordinates = codeFiles.GetCoordinates(_Tokens[_TokenIndexAfterPosition].Start);
                    string value = (variableData.Value ?? "(undefined)");
                    return new KeyValuePair<string, SourceRange>(variableData.Key + " = " + value, sourceCoordinates.ToRange(_Tokens[_TokenIndexAfterPosition].Length()));
                }
            }
        }

        SetCommand ctx = GetAssignmentForVariable();
        if (ctx != null)
        {
            SourceRange textRange = codeFiles.GetCoordinates(_Tokens[_TokenIndexAfterPosition].Start).ToRange(_Tokens[_TokenIndexAfterPosition].Length());
            // ValueIndex - 1 is the command name and EndIndex the closing ')', so the hover text
            // is the whole call, e.g. "set(FOO bar)".
            int valueBegin = _Tokens[ctx.ValueIndex - 1].Start;
            int valueEnd = _Tokens[ctx.EndIndex].End;

            return new KeyValuePair<string, SourceRange>(_SourceCode.Substring(valueBegin, valueEnd - valueBegin), textRange);
        }
        return default(KeyValuePair<string, SourceRange>);
    }

    /// <summary>
    /// Records any top-level command call, not only set(). StartIndex is the name token, ValueIndex
    /// the '(' token and EndIndex the ')' token, all of them indexes into the token array.
    /// </summary>
    public class SetCommand
    {
        public string Name;
        public int StartIndex;
        public int ValueIndex = -1;
        public int EndIndex = -1;

        public override string ToString()
        {
            return Name;
        }
    }
}
