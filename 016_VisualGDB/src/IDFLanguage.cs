/*
 * Colours the lines of the assembly-like language this service registers for .pio files, and
 * describes that language to the host. PioTokenizer classifies each line's tokens by position and
 * punctuation: the first token is a mnemonic, later ones are operands, and labels, directives and
 * ';' comments are marked. Between a '% c-sdk' line and the next '%}' it hands lines to a C-style
 * lexer instead. The int passed by ref from line to line carries that block mode and the lexer's
 * state. PioLanguageService supplies a new tokenizer per request, ';' line comments, the colour
 * items whose positions the tokenizer's colour numbers index, and a parser that returns an empty
 * result.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

class PioTokenizer : ITokenizer
{
    /// <summary>
    /// Bit 30 of the line state marks a line inside a c-sdk block. The low 16 bits hold the C
    /// lexer's token type at the end of the previous line.
    /// </summary>
    const int MultilineBlockMask = 1 << 30;

    /// <summary>
    /// A token's colour: the 1-based index of its item in PioLanguageService's ColorableItems
    /// (Identifier, Keyword, Comment, String, User Types).
    /// </summary>
    enum TokenCategory : uint
    {
        Operand = 1,
        Keyword = 2,
        Comment = 3,
        Directive = 4,
        Label = 5,
    }

    /// <summary>
    /// The end argument is exclusive and EndIndex is inclusive, so start 0 and end 5 cover columns
    /// 0 to 4.
    /// </summary>
    static NativeTokenInfo MakeToken(TokenCategory category, int start, int end, TokenClass tokenColor)
    {
        return new NativeTokenInfo { Color = (uint)category, StartIndex = start, EndIndex = end - 1, Type = tokenColor };
    }

    /// <summary>
    /// Created lazily by GetCustomScanner and kept for the life of this tokenizer; it stays null
    /// while no lexer settings are available.
    /// </summary>
    Lexer customScanner;
    Lexer defaultScanner = new Lexer(null, false);

    /// <summary>
    /// Builds the C-style lexer from the host's C++ lexer settings on first use. If the service or
    /// its settings are missing, or the call throws, it returns null and the next call tries again.
    /// </summary>
    Lexer GetCustomScanner()
    {
        if (customScanner == null)
        {
            try
            {
                string[] userTypes = VisualGDB.VSPackage.VisualGDBPackageCommon.ProvideActiveInstance(true)?.GetCppLanguageServiceInstance()?.InnerService?.GetLexerSettings();
                if (userTypes != null)
                    customScanner = new Lexer(userTypes, false);
            }
            catch
            {
            }
        }
        return customScanner;
    }

    public IEnumerable<NativeTokenInfo> TokenizeLine(ITextBuffer2 source, string line, ref int localState, ISourceFile sourceFile)
    {
        List<NativeTokenInfo> retTokens = new List<NativeTokenInfo>();

        Lexer2.TokenType tokenType = Lexer2.TokenType.Whitespace;
        // The default tokens are computed on every call but are read only outside a c-sdk block.
        Lexer2.Token[] Tokens = defaultScanner.GetPreprocessorTokens(line, ref tokenType, false);
        string tokenOnIndex0 = null;

        if ((localState & MultilineBlockMask) != 0)
        {
            // The line is trimmed, so an indented '%}' also closes the block. Only the first '%}'
            // on the line is coloured.
            if (line.Trim().StartsWith("%}"))
            {
                int blockEnd = line.IndexOf("%}");
                if (blockEnd >= 0)
                    retTokens.Add(MakeToken(TokenCategory.Keyword, blockEnd, blockEnd + 2, TokenClass.Keyword));
                // A state of 0 puts the next line back into normal tokenizing.
                localState = 0;
            }
            else
            {
                var scanner = GetCustomScanner();
                // Restores the lexer's type from the previous line, so a comment or string left
                // open there continues on this line.
                tokenType = (Lexer2.TokenType)(localState & 0xFFFF);
                if(scanner != null)
                {
                    // tokenType is passed by ref and comes back as the type in effect at the end
                    // of this line, which is then stored in the state.
                    Tokens = scanner.GetPreprocessorTokens(line, ref tokenType, true);
                    foreach (var inToken in Tokens)
                    {
                        // Each token carries the end-of-line lexer type shifted left by 24 in its
                        // State.
                        NativeTokenInfo newToken = new NativeTokenInfo { StartIndex = inToken.Start, EndIndex = inToken.End - 1, State = ((int)tokenType) << 24 };

                        // The colour numbers are positions in ColorableItems: 3 Comment, 4 String
                        // (also used for preprocessor lines), 2 Keyword, 1 Identifier.
                        switch (inToken.Type)
                        {
                            case Lexer2.TokenType.Comment:
                                newToken.Type = TokenClass.Comment;
                                newToken.Color = 3u;
                                break;
                            case Lexer2.TokenType.PreprocessorDirective:
                            case Lexer2.TokenType.IncludeDirectiveArgument:
                            case Lexer2.TokenType.StringLiteral:
                            case Lexer2.TokenType.CharacterLiteral:
                                newToken.Type = TokenClass.Preprocessor;
                                newToken.Color = 4u;
                                break;
                            case Lexer2.TokenType.Keyword:
                            case Lexer2.TokenType.PreprocessorMacro:
                                newToken.Type = TokenClass.Keyword;
                                newToken.Color = 2u;
                                break;
                            default:
                                newToken.Type = TokenClass.Text;
                                newToken.Color = 1u;
                                break;
                        }
                        retTokens.Add(newToken);
                    }
                }
                // The mask stays set, so the block continues. If no C lexer could be built, the
                // line gets no tokens but the block mode is still kept.
                localState = MultilineBlockMask | (int)tokenType;
            }
        }
        else
        {
            for (int j = 0; j < Tokens.Length; j++)
            {
                var basicToken = Tokens[j];
                var tokenText = basicToken.GetText(line);

                if (j == 0)
                    tokenOnIndex0 = tokenText;
                // ';' colours everything from it to the end of the line as a comment, and no later
                // tokens are examined.
                if (tokenText == ";")  // This is a single-line comment
                {
                    retTokens.Add(MakeToken(TokenCategory.Comment, Tokens[j].Start, line.Length, TokenClass.Comment));
                    break;
                }
                else if (tokenText == ":")
                {
                    // A colon discards the tokens seen so far and colours columns 0 through the
                    // colon as a label. For example, 'loop:' gives one token covering 0 to 4 with
                    // colour 5.
                    retTokens.Clear();
                    retTokens.Add(MakeToken(TokenCategory.Label, 0, Tokens[j].End, TokenClass.Identifier));
                }
                else if (tokenText == "." && j < Tokens.Length - 1)
                {
                    // The token after '.' is consumed, and the whole span from column 0 through it
                    // is coloured as a directive. For example, '.wrap_target' becomes one token
                    // with colour 4. A '.' that is the last token falls through to the later
                    // branches.
                    j++;
                    retTokens.Add(MakeToken(TokenCategory.Directive, 0, Tokens[j].End, TokenClass.Identifier));
                }
                else if (j == 0 && tokenText == "%" && line.Substring(basicToken.End).TrimStart().ToLower().StartsWith("c-sdk"))
                {
                    int cSdkIndex = line.IndexOf("c-sdk", basicToken.End, StringComparison.InvariantCultureIgnoreCase);
                    if (cSdkIndex < 0)
                        continue;
                    
                    // For '% c-sdk {', '%' is at 0 and 'c-sdk' at 2, so the keyword covers 0 to 6.
                    // Setting the state and stopping makes the next line start inside the block.
                    retTokens.Add(MakeToken(TokenCategory.Keyword, basicToken.Start, cSdkIndex + 5, TokenClass.Keyword));
                    localState = MultilineBlockMask;
                    break;
                }
                else if (j == 0)
                {
                    // The first token on an ordinary line is the instruction and gets keyword
                    // colour.
                    retTokens.Add(MakeToken(TokenCategory.Keyword, Tokens[j].Start, Tokens[j].End, TokenClass.Keyword));
                }
                else
                {
                    retTokens.Add(MakeToken(TokenCategory.Operand, Tokens[j].Start, Tokens[j].End, TokenClass.Identifier));
                }
            }

            // For a jmp, the last token still in operand colour 1 is recoloured to 5, so the
            // target in 'jmp x-- loop' stands out. Tokens are searched from the end.
            if (tokenOnIndex0?.ToLower() == "jmp")
            {
                for (int j = retTokens.Count - 1; j >= 0; j--)
                {
                    var token = retTokens[j];
                    if (token.Color == 1u)
                    {
                        token.Color = 5u;
                        retTokens[j] = token;
                        break;
                    }
                }
            }
        }
        return retTokens;
    }
}

[Guid("C16657CD-9D0A-437E-A13F-4B76D7AF333C")]
class PioLanguageService : ExtraImageSource, IDisposable, ILanguageServiceExtensions
{
    public const string LanguageName = "Raspberry Pi PIO";
    public const string FileExtension = ".pio";

    private readonly ExtraImageEnum[] _extraTokenImageEnumsForImageList;

    public IDisposable SuppressTopLevelBarChanges()
    {
        return null;
    }
    public IParser Parser => parser;

    /// <summary>
    /// ';' line comments match the tokenizer's rule that ';' starts a comment.
    /// </summary>
    public CommentSettings Commenter => commenter;

    public ColorableItem2[] ColorableItems => colorableItems;

    public string Name => LanguageName;

    public string FormatFilterList => "Raspberry Pi PIO files (*.pio)\n*.pio\n";

    public bool SupportsExtendedCompletionInterfaces => false;

    public bool SupportAutoBracesAroundSelection => false;

    public IImageListProvider ImageListProvider => null;

    public ICodeMapBackend CodeMapBackend => null;

    public bool SupportsSecondaryParsingThread => false;

    public AdaptiveReparseOptions AdaptiveReparseSettings => default(AdaptiveReparseOptions);

    public ISourceFile CreateSourceFileExtension(IDocumentHandle2 document)
    {
        return null;
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// Each call returns a fresh tokenizer with its own lazily built C lexer.
    /// </summary>
    public ITokenizer GetTokenizer()
    {
        return new PioTokenizer();
    }

    public ExtraImageEnum[] ExtraImageEnumsForImageList => _extraTokenImageEnumsForImageList;

    public ILogger DebugLogger => debugLogger;

    public void OnWrapperAttached(VisualGdbLanguageService wrapper)
    {
        
    }

    public void OnException(Exception ex, bool fromBackgroundThread)
    {
    }

    public bool ShouldCancelParse(Dravidor.LanguageServices.Interfaces.ParseReasonWrapper reason)
    {
        return false;
    }

    /// <summary>
    /// NullParser makes every parse request return default(ParseResult), so no parse data is
    /// produced.
    /// </summary>
    readonly IParser parser = new NullParser();
    readonly CommentSettings commenter = new CommentSettings { LineStart = ";", UseLineComments = true };
    
    /// <summary>
    /// The order is significant: item n+1 is colour n+1 in PioTokenizer, from Identifier at 1 to
    /// User Types at 5. Reordering the items changes every token's colour.
    /// </summary>
    readonly ColorableItem2[] colorableItems = new ColorableItem2[]
        {
            new ColorableItem2("Identifier", ColorRole.Automatic, ColorRole.Background), new ColorableItem2("Keyword", ColorRole.Automatic, ColorRole.Background),
            new ColorableItem2("Comment", ColorRole.Automatic, ColorRole.Background),    new ColorableItem2("String", ColorRole.Automatic, ColorRole.Background),
            new ColorableItem2("User Types", ColorRole.Automatic, ColorRole.Background),
        };

    readonly ILogger debugLogger = Logger.DevNull;

    private class NullParser : IParser
    {
        public ParseResult Parse(IParseRequest request, bool isBackground)
        {
            return default(ParseResult);
        }
    }
}
