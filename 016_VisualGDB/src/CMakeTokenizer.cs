/*
 * Colours one editor line of CMake text and marks which tokens open completion or brace matching.
 * The state between lines is a single int: the lexer's TokenType sits in the top 8 bits and the
 * open-parenthesis count in the low 24. For example, lexer state 2 with 3 open brackets is stored
 * as 0x02000003 and unpacked the same way on the next line. On lines containing '$', string and
 * argument tokens are first split into variable-reference pieces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyraTecImpl.CMake;

class CMakeTokenizer : ITokenizer
{
    private CMakeLexer _Tokenizer = new CMakeLexer();

    public IEnumerable<NativeTokenInfo> TokenizeLine(ITextBuffer2 buffer, string line, ref int state, ISourceFile file)
    {
        CMakeLexer.TokenType st = (CMakeLexer.TokenType)(state >> 24);
        int braceCounter = state & 0xFFFFFF;
        var tokens = _Tokenizer.Tokenize(line, ref st);

        if (line.IndexOf('$') != -1)
        {
            List<CMakeLexer.Token> substituted = new List<CMakeLexer.Token>();
            foreach (var token in tokens)
            {
                if (token.Type == CMakeLexer.TokenType.QuotedStringContinuation || token.Type == CMakeLexer.TokenType.QuotedString || token.Type == CMakeLexer.TokenType.Argument)
                    _Tokenizer.SplitVariableReferences(line, token, substituted);
                else
                    substituted.Add(token);
            }
            tokens = substituted.ToArray();
        }

        NativeTokenInfo[] outputTokens = new NativeTokenInfo[tokens.Length];
        for (int i = 0; i < tokens.Length; ++i)
        {
            // The count changes before the token is classified, so a '(' already counts itself; a
            // closer never takes it below 0.
            if (tokens[i].Type == CMakeLexer.TokenType.Bracket)
            {
                int charOffset = tokens[i].Start;
                if (charOffset < line.Length)
                {
                    if (CMakeLexer.IsOpeningBracket(line[charOffset]))
                        braceCounter++;
                    else
                        if (braceCounter > 0)
                        braceCounter--;
                }
            }

            outputTokens[i].StartIndex = tokens[i].Start;
            // The lexer's End is exclusive, while EndIndex is inclusive, hence the -1.
            outputTokens[i].EndIndex = tokens[i].End - 1;
            // Every token carries the packed state the line started with, not the updated one.
            outputTokens[i].State = state;

            switch (tokens[i].Type)
            {
                case CMakeLexer.TokenType.LineComment:
                case CMakeLexer.TokenType.BracketComment:
                case CMakeLexer.TokenType.BracketCommentContinuation:
                    outputTokens[i].Type = TokenClass.Comment;
                    outputTokens[i].Color = (uint)CMakeLanguageService.CMakeTokenColor.Comment;
                    continue;
                case CMakeLexer.TokenType.QuotedString:
                case CMakeLexer.TokenType.QuotedStringContinuation:
                case CMakeLexer.TokenType.BracketArgument:
                    outputTokens[i].Type = TokenClass.Literal;
                    outputTokens[i].Color = (uint)CMakeLanguageService.CMakeTokenColor.String;
                    continue;
                case CMakeLexer.TokenType.Argument:
                    // An unquoted argument at bracket depth 0 is a command name, so it is coloured
                    // as a keyword and may open completion.
                    if (braceCounter == 0)
                    {
                        outputTokens[i].Type = TokenClass.Keyword;
                        outputTokens[i].Color = (uint)CMakeLanguageService.CMakeTokenColor.Keyword;
                        outputTokens[i].Trigger = CommandStatus.MemberSelect;
                        continue;
                    }
                    break;
                case CMakeLexer.TokenType.Bracket: //Match both opening and closing brackets.
                    // A '(' right after target_link_libraries also opens completion, which
                    // CMakeCompletionSource.GetResult answers with target names. Bracket tokens
                    // then fall through to plain text colouring.
                    if (line[tokens[i].Start] == '(' && i > 0 && CMakeCompletionSource.IsTargetLinkLibraries(line.Substring(tokens[i - 1].Start, tokens[i - 1].Length())))
                        outputTokens[i].Trigger = CommandStatus.MemberSelect;
                    outputTokens[i].Trigger |= CommandStatus.MatchBraces;
                    break;
                case CMakeLexer.TokenType.VariableReference:
                    outputTokens[i].Type = TokenClass.Text;
                    outputTokens[i].Color = (uint)CMakeLanguageService.CMakeTokenColor.VariableReference;
                    // A one-character reference is a bare '$', where variable completion begins.
                    if (tokens[i].Length() == 1)
                        outputTokens[i].Trigger = CommandStatus.MemberSelect;
                    continue;
                case CMakeLexer.TokenType.VariableReferenceInString:
                    if (tokens[i].Length() == 1)
                        outputTokens[i].Trigger = CommandStatus.MemberSelect;
                    outputTokens[i].Type = TokenClass.Text;
                    outputTokens[i].Color = (uint)CMakeLanguageService.CMakeTokenColor.VariableReferenceInString;
                    continue;
            }

            outputTokens[i].Type = TokenClass.Text;
            outputTokens[i].Color = (uint)CMakeLanguageService.CMakeTokenColor.Text;
        }
        state = braceCounter | ((int)st << 24);
        return outputTokens;
    }
}
