/*
 * Gives completion, hover text and go-to-definition for one snapshot of a CMake file's text and
 * tokens. The constructor walks the token array once. It finds the token under the caret and the
 * brace depth before that token, and it collects every top-level command call with the token
 * indices of its name and parentheses. GetCompletions offers variable names inside references,
 * command names at depth zero, or add_executable/add_library target names after
 * "target_link_libraries(". Hover and definition both resolve a variable reference, either through
 * the project's user variables or through the first matching set( call in the collected commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Editor.Coordinates;
using CyraTecImpl.CMake;
using static CMakeLexer;

internal class CMakeCompletionSource : CompletionResult, DataTipResult, GoToResult
{
    private readonly string _Text;
    private readonly Token[] _Tokens;
    /// <summary>
    /// Holds every top-level command call, not only set( calls; callers filter by lowercased name.
    /// </summary>
    private List<CommandCall> _SetElements;
    /// <summary>
    /// Index into _Tokens of the first token whose end is at or past the caret, or -1 when the
    /// caret is beyond every token.
    /// </summary>
    private readonly int _TokenPosition;
    /// <summary>
    /// Raw caret offset into _Text, not a token index; GetCompletions compares it with token start
    /// offsets.
    /// </summary>
    private readonly int _FileTokenIndex;
    /// <summary>
    /// Brace depth counted before the caret token's own brace, so a caret on a top-level "(" sees
    /// 0.
    /// </summary>
    private readonly int _CurrentPosition;
    private readonly string _FileName;
    private readonly CMakeLanguageService _Service;

    /// <summary>
    /// Indices point into the token array; calls that never reach a matching ")" are never added,
    /// so stored calls always have both parenthesis indices set.
    /// </summary>
    public class CommandCall
    {
        public string Name;
        public int NameIndex, OpenParenIndex = -1, CloseParenIndex = -1;
        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Nesting rises on each opening brace and falls on each closing one, clamped at 0. A call
    /// opens when an identifier at depth 0 is followed by "(", and closes on a ")" that brings the
    /// depth back to 0. Trace for "foo(a (b) c)": "(" gives 1, "(" gives 2, ")" gives 1 and is
    /// skipped, the last ")" gives 0 and closes foo.
    /// </summary>
    public CMakeCompletionSource(string text, Token[] tokens, int tokenPosition, string fileName, CMakeLanguageService service)
    {
        _Service = service;
        _Text = text;
        _Tokens = tokens;
        _FileName = fileName;
        List<CommandCall> elements = new List<CommandCall>();
        int nesting = 0;
        CommandCall current = null;
        int parenCount = 0;
        _TokenPosition = -1;
        _FileTokenIndex = tokenPosition;
        for (int c = 0; c < _Tokens.Length; c++)
        {
            // Using >= means a caret sitting exactly at a token's end belongs to that token.
            if (_TokenPosition == -1 && _Tokens[c].EndOfToken >= tokenPosition)
            {
                _TokenPosition = c;
                _CurrentPosition = nesting;
            }

            if (_Tokens[c].Type == TokenType.BracketOrBrace)
            {
                if (IsOpeningBrace(_Text[_Tokens[c].StartOfToken]))
                    nesting++;
                else if ((nesting = nesting - 1) < 0)
                    nesting = 0;
            }

            // A new call is only looked for when no call is open, so identifiers inside arguments
            // never start nested calls.
            if (current == null && nesting == 0 && _Tokens[c].Type == TokenType.Identifier)
            {
                if (c < _Tokens.Length - 1 && _Text[_Tokens[c + 1].StartOfToken] == '(')
                {
                    current = new CommandCall() { NameIndex = c, OpenParenIndex = c + 1, Name = _Text.Substring(_Tokens[c].StartOfToken, _Tokens[c].GetLength()) };
                    parenCount = nesting + 1;
                }
            }
            else if (current != null && _Text[_Tokens[c].StartOfToken] == ')' && nesting == parenCount - 1)
            {
                current.CloseParenIndex = c;
                elements.Add(current);
                current = null;
            }
        }


        _SetElements = elements;
    }

    private string GetToken(int index, bool lowercase = false)
    {
        // Out-of-range indices and tokens whose end runs past the text give null, so callers must
        // handle a null name.
        if (index < 0 || index >= _Tokens.Length)
            return null;
        int start = _Tokens[index].StartOfToken;
        int end = _Tokens[index].EndOfToken;
        if(end > _Text.Length)
            return null;
        var s = _Text.Substring(start, end - start);
        if(_Tokens[index].Type == TokenType.Identifier)
            s = s.Replace("\\ ", " ");
        if (lowercase)
            s = s.ToLower();
        return s;

    }

    public SuggestionData GetCompletions(CompletionRequest request, SourceCoordinates position)
    {
        var values = new List<SuggestionItem>();
        int prevToken = -1;
        // With no caret token there is nothing to complete, and a default result is returned.
        if (_TokenPosition == -1)
            return default(SuggestionData);
        // Every suggestion, whether variable, command or target, is created with this
        // Function-derived symbol type.
        var blue = SymbolTypeMapping.ToGeneralized(AutoCompletionSemanticType.Function);

        // prevToken ends up at the command name when the caret is on the call's "(" at depth 0, or
        // on its first argument at depth 1; otherwise it stays -1.
        if (_CurrentPosition == 0 && GetToken(_TokenPosition) == "(")
        {
            prevToken = _TokenPosition - 1;
        }
        else if (_CurrentPosition == 1 && GetToken(_TokenPosition - 1) == "(")
        {
            prevToken = _TokenPosition - 2;
        }

        if (_Tokens[_TokenPosition].Type == TokenType.MacroReference || _Tokens[_TokenPosition].Type == TokenType.EnvVariableReference)
        {
            string text = GetToken(_TokenPosition);
            // Characters between the token start and the caret; zero or less, or past the end,
            // gives no completion.
            int offset = _FileTokenIndex - _Tokens[_TokenPosition].StartOfToken;
            // A caret at or before the token start, or past its text, gives no completion.
            if(text == null || offset <= 0 || offset > text.Length)
                return default(SuggestionData);
            // Examines the character just left of the caret. For token "$" with offset 1 it is '$'
            // at the end, so items become "${NAME}". For "${" with offset 2 it is '{', so only "}"
            // is appended, and only when the token does not already end with one. A '$' with more
            // text after it, or a final '}', suppresses all items.
            char cBrace = text[offset - 1];

            bool atEnd = offset == text.Length;
            bool noBracesNeeded = false;

            string braceStart = "";
            string braceEnd = "";

            if (cBrace == '$')
            {
                if (atEnd)
                    {
                        braceStart = "${";
                        braceEnd = "}";
                    }
                    else noBracesNeeded = true;
            }
            else if(cBrace == '{')
            {
                if (!text.EndsWith("}"))
                    braceEnd = "}";
            }
            else if (atEnd && cBrace == '}')
                noBracesNeeded = true;
            
            if (!noBracesNeeded)
            {
                // User variables from the project take priority; their description shows "name =
                // value".
                var cmp = (_Service.TryGetProjectForCMakeFile(_FileName) as VGProjectItem)?.GetCMakePrompts();
                if (cmp != null)
                {
                    foreach (var v in cmp.GetUserVariables())
                    {
                        var item = new CompletionDeclaration(braceStart + v.Name + braceEnd, blue);
                        item.SetFilterText(v.Name);
                        item.SetDescription(v.Name + " = " + v.Value);
                        values.Add(item);
                    }
                }
                else
                {
                    // Without project data, the first argument of each set( call becomes a
                    // candidate.
                    foreach (var v in _SetElements)
                        if (v.Name.ToLower() == "set")
                        {
                            var ident = GetToken(v.OpenParenIndex + 1);
                            if (ident != null)
                            {
                                var item = new CompletionDeclaration(braceStart + ident + braceEnd, blue);
                                item.SetFilterText(ident);
                                values.Add(item);
                            }
                        }
                }


                {
                    // Built-in variables are added in either case, after the user or set( names.
                    var makeData = CMakeDataProvider.Instance.GetBuiltInData();
                    if (makeData != null && makeData.BuiltInVariables != null)
                    {
                        foreach (var v in makeData.BuiltInVariables)
                        {
                            var item = new CompletionDeclaration(braceStart + v.Name + braceEnd, blue);
                            item.SetFilterText(v.Name);
                            values.Add(item);
                        }
                    }
                }
            }
        }
        else if (prevToken == -1)
        {
            if (_CurrentPosition == 0)
            {
                var makeData = CMakeDataProvider.Instance.GetBuiltInData();
                if (makeData != null && makeData.Commands != null)
                {
                    foreach (var c in makeData.Commands)
                    {
                        var item = new CompletionDeclaration(c.Name, blue);
                        item.SetFilterText(c.Name);
                        values.Add(item);
                    }
                }
            }
        }
        else if(IsTargetLinkCommand(GetToken(prevToken, true)))
        {
            foreach (var v in _SetElements)
            {
                var tl = v.Name.ToLower();
                if(tl == "add_executable" || tl == "add_library")
                { 
                    var opName = GetToken(v.OpenParenIndex + 1);
                    var item = new CompletionDeclaration(opName, blue);
                    item.SetFilterText(opName);
                    values.Add(item);
                }
            }
        }
        // The possibly empty list is wrapped with the position unchanged.
        return new SuggestionData(new EmptySuggestionList(values), position, null, null, null, default(TypedCharInfo));
    }

    /// <summary>
    /// Case-insensitive, and null gives false; the tokenizer uses this too, to decide which "("
    /// triggers completion.
    /// </summary>
    public static bool IsTargetLinkCommand(string token)
    {
        return token !=null && token.ToLower() == "target_link_libraries";
    }

    /// <summary>
    /// Returns the reference text lowercased with '$', '{' and '}' trimmed from both ends, e.g.
    /// "${Foo}" gives "foo".
    /// </summary>
    private string GetReferencedVariableName()
    {
        if (_TokenPosition != -1 && (_Tokens[_TokenPosition].Type == TokenType.MacroReference || _Tokens[_TokenPosition].Type == TokenType.EnvVariableReference))
        {
            string s = GetToken(_TokenPosition, true);
            if (s != null)
                return s.Trim(new char[] {'$', '{', '}'});
        }

        return null;
    }

    /// <summary>
    /// Both sides are lowercased, so matching ignores case; the first set( call in file order wins.
    /// </summary>
    private CommandCall GetVariableRef()
    {
        string s = GetReferencedVariableName();
        if (s != null)
        {
            foreach (var e in _SetElements)
                if (e.Name.ToLower() == "set" && GetToken(e.OpenParenIndex + 1, true) == s)
                    return e;
        }

        return null;
    }

    /// <summary>
    /// The target range covers exactly the variable-name token following "set(".
    /// </summary>
    public NavigationLocation GetDefinitionLocation(LineCounter lineCounter)
    {
        var e = GetVariableRef();
        if(e != null)
        {
            var start = ((ITextPositionMapper)lineCounter).PositionOf(_Tokens[e.OpenParenIndex + 1].StartOfToken);
            return new NavigationLocation(_FileName, start.ToRange(_Tokens[e.OpenParenIndex + 1].GetLength()), null);
        }

        return default(NavigationLocation);
    }

    /// <summary>
    /// The project's user variables are tried first. Otherwise the whole text of the defining set(
    /// call is shown, from the command name through ")", over the hovered token's range.
    /// </summary>
    public KeyValuePair<string, SourceRange> GetHoverInfo(NeedsCodeBlocksRequest request)
    {
        var cmp = (_Service.TryGetProjectForCMakeFile(_FileName) as VGProjectItem)?.GetCMakePrompts();
        if (cmp != null)
        {
            string v = GetReferencedVariableName()?.ToLower();
            if (v != null)
            {
                var var = cmp.GetUserVariables().FirstOrDefault(vg => vg.Name?.ToLower() == v);
                // A missing match is detected through a null Name.
                if (var.Name != null)
                {     
                    var start = ((ITextPositionMapper)request).PositionOf(_Tokens[_TokenPosition].StartOfToken);
                    string value = var.Value ?? "(undefined)";
                    return new KeyValuePair<string, SourceRange>(var.Name + " = " + value, start.ToRange(_Tokens[_TokenPosition].GetLength()));
                }
            }
        }

        {
            var var = GetVariableRef();
            if (var != null)
            {
                var range = ((ITextPositionMapper)request).PositionOf(_Tokens[_TokenPosition].StartOfToken).ToRange(_Tokens[_TokenPosition].GetLength());
                // OpenParenIndex - 1 is the command name token, so the hover text starts at "set".
                int start = _Tokens[var.OpenParenIndex - 1].StartOfToken;
                int end = _Tokens[var.CloseParenIndex].EndOfToken;
                return new KeyValuePair<string, SourceRange>(_Text.Substring(start, end - start), range);
            }
        }

        return default(KeyValuePair<string, SourceRange>);
    }
}
