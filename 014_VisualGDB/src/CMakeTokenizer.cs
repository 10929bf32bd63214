/*
 * Colors one editor line at a time for CMake and marks which tokens trigger completion and brace
 * matching. The int lexState carries the lexer state in its top 8 bits and the brace depth in the
 * low 24 bits; it is unpacked on entry and repacked on exit so the next line resumes. For example,
 * state 3 with depth 2 is 0x03000002. On lines containing '$', literal and identifier tokens are
 * unpacked so variable references get their own colors. Identifiers at depth 0 are colored as
 * keywords and made completion triggers.
 */
using System.Collections.Generic;
using CyraTecImpl.CMake;

internal class CMakeTokenizer : ILexer
{
    private CMakeLexer _Lexer = new CMakeLexer();

    public IEnumerable<LexicalToken> TokenizeLine(TextSourceBase textSource, string source, ref int lexState, CppEditorHandler extension)
    {
        var state = (CMakeLexer.TokenType)(lexState >> 24);
        int nesting = lexState & 0x00ffffff;

        var srcTokens = _Lexer.Parse(source, ref state);
        // Lines without '$' skip unpacking and keep the lexer's tokens as they are.
        if (source.IndexOf('$') != -1)
        {
            var prepared = new List<CMakeLexer.Token>();

            foreach (var srcToken in srcTokens)
            {
                if (srcToken.Type == CMakeLexer.TokenType.BracketBlock || srcToken.Type == CMakeLexer.TokenType.QuotedString || srcToken.Type == CMakeLexer.TokenType.Identifier)
                {
                    _Lexer.UnpackTokenIfNecessary(source, srcToken, prepared);
                }
                else
                    prepared.Add(srcToken);
            }
            srcTokens = prepared.ToArray();
        }


        LexicalToken[] processedTokens = new LexicalToken[srcTokens.Length];

        for (int c = 0; c < srcTokens.Length; c++)
        {
            if (srcTokens[c].Type == CMakeLexer.TokenType.BracketOrBrace)
            {
                int pos = srcTokens[c].StartOfToken;
                // Depth changes only for brace tokens that start inside the line; a closing brace
                // never takes the depth below 0.
                if (pos < source.Length)
                {
                    if (CMakeLexer.IsOpeningBrace(source[pos]))
                        nesting++;
                    else if (nesting > 0)
                        nesting--;
                }
            }

            processedTokens[c].StartIndex = srcTokens[c].StartOfToken;
            // The editor's end index is inclusive, hence one less than the lexer's exclusive end.
            processedTokens[c].EndIndex = srcTokens[c].EndOfToken - 1;
            // Every token on the line records the state the line started with, not the state after
            // that token.
            processedTokens[c].State = lexState;

            switch (srcTokens[c].Type)
            {
                case CMakeLexer.TokenType.Comment:
                case CMakeLexer.TokenType.LiteralMacro:
                case CMakeLexer.TokenType.LiteralMacroInLiteral:
                    processedTokens[c].Color = (uint)CMakeLanguageService.CMakeTokenColor.Comment;
                    processedTokens[c].Type = TokenKind.Comment;
                    continue;

                case CMakeLexer.TokenType.QuotedString:
                case CMakeLexer.TokenType.BracketBlock:
                case CMakeLexer.TokenType.HerdocBlock:
                    processedTokens[c].Color = (uint)CMakeLanguageService.CMakeTokenColor.String;
                    processedTokens[c].Type = TokenKind.Literal;
                    continue;

                case CMakeLexer.TokenType.Identifier:
                    // Only identifiers outside all braces count as commands; identifiers inside
                    // arguments fall through to plain text.
                    if (nesting == 0)
                    {
                        processedTokens[c].Color = (uint)CMakeLanguageService.CMakeTokenColor.Keyword;
                        processedTokens[c].Type = TokenKind.Keyword;
                        processedTokens[c].Trigger = CommandType.MemberSelect;

                        continue;
                    }
                    break;

                case CMakeLexer.TokenType.BracketOrBrace:
                    // A "(" right after target_link_libraries also triggers completion, which
                    // matches the target-name branch of GetCompletions.
                    if (source[srcTokens[c].StartOfToken] == '(' && c > 0 && CMakeCompletionSource.IsTargetLinkCommand(source.Substring(srcTokens[c - 1].StartOfToken, srcTokens[c - 1].GetLength())))
                        processedTokens[c].Trigger = CommandType.MemberSelect;
                    // OR keeps any completion trigger set just above while adding brace matching
                    // to every brace token.
                    processedTokens[c].Trigger |= CommandType.MatchBraces;
                    break;

                case CMakeLexer.TokenType.MacroReference:
                    processedTokens[c].Color = (uint)CMakeLanguageService.CMakeTokenColor.VariableReference;
                    processedTokens[c].Type = TokenKind.Text;

                    // Only a reference token one character long sets the completion trigger.
                    if (srcTokens[c].GetLength() == 1)
                        processedTokens[c].Trigger = CommandType.MemberSelect;
                    continue;

                case CMakeLexer.TokenType.EnvVariableReference:
                    if (srcTokens[c].GetLength() == 1)
                        processedTokens[c].Trigger = CommandType.MemberSelect;
                    processedTokens[c].Color = (uint)CMakeLanguageService.CMakeTokenColor.VariableReferenceInString;
                    processedTokens[c].Type = TokenKind.Text;
                    continue;
            }

            // Reached through break: identifiers inside braces, brace tokens and any unlisted
            // kinds all get plain text color.
            processedTokens[c].Color = (uint)CMakeLanguageService.CMakeTokenColor.Text;
            processedTokens[c].Type = TokenKind.Text;
        }

        // The shift binds tighter than |, so the depth sits in the low bits; a depth of 2^24 or
        // more would run into the state bits.
        lexState = nesting | (int)state << 24;
        return processedTokens;
    }
}
