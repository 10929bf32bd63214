using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

/// <summary>
/// Colours programmable-I/O assembly lines: a leading word as keyword, later words as operands, ';'
/// to line end as a comment. "% c-sdk" opens a block that runs until "%}".
/// </summary>
class PioTokenizer : ITokenizer
{
    /// <summary>
    /// Bit 30 of the line state marks being inside a "% c-sdk" block; the low 16 bits carry the
    /// scanner's token type across lines.
    /// </summary>
    const int MultilineBlockMask = 1 << 30;

    static NativeTokenInfo MakeToken(TokenCategory category, int start, int end, TokenKind tokenColor)
    {
        // End is exclusive here and stored inclusive, so a token from 4 to 6 covers columns 4 and
        // 5.
        return new NativeTokenInfo { type = (uint)category, startIndex = start, endIndex = end - 1, color = tokenColor };
    }

    LineScanner customScanner;
    LineScanner defaultScanner = new LineScanner(null, false);

    /// <summary>
    /// Built once from the completion service's user types; stays null while that list is
    /// unavailable, and any failure is ignored so the next call retries.
    /// </summary>
    LineScanner GetCustomScanner()
    {
        if (customScanner == null)
        {
            try
            {
                string[] userTypes = VisualGDB.VSPackage.VisualGDBPackageCommon.ProvideActiveInstance(true)?.GetCppLanguageServiceInstance()?.InnerService?.GetUserTypes();
                if (userTypes != null)
                    customScanner = new LineScanner(userTypes, false);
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

        CharClassifier.TokenType tokenType = CharClassifier.TokenType.Normal;
        CharClassifier.Token[] Tokens = defaultScanner.ReadTokensFromText(line, ref tokenType, false);
        string tokenOnIndex0 = null;

        if ((localState & MultilineBlockMask) != 0)
        {
            if (line.Trim().StartsWith("%}"))
            {
                int blockEnd = line.IndexOf("%}");
                if (blockEnd >= 0)
                    retTokens.Add(MakeToken(TokenCategory.Keyword, blockEnd, blockEnd + 2, TokenKind.Keyword));
                // Clearing the state ends the block so the next line is scanned normally.
                localState = 0;
            }
            else
            {
                var scanner = GetCustomScanner();
                tokenType = (CharClassifier.TokenType)(localState & 0xFFFF);
                // Without the user-type scanner the block line gets no tokens but the block state
                // is kept.
                if(scanner != null)
                {
                    Tokens = scanner.ReadTokensFromText(line, ref tokenType, true);
                    foreach (var inToken in Tokens)
                    {
                        NativeTokenInfo newToken = new NativeTokenInfo { startIndex = inToken.StartPos, endIndex = inToken.EndPos - 1, state = ((int)tokenType) << 24 };

                        switch (inToken.ThisType)
                        {
                            case CharClassifier.TokenType.Comment:
                                newToken.color = TokenKind.Comment;
                                newToken.type = 3u;
                                break;
                            case CharClassifier.TokenType.Preprocessor:
                            case CharClassifier.TokenType.Directive:
                            case CharClassifier.TokenType.Constant:
                                newToken.color = TokenKind.Preprocessor;
                                newToken.type = 4u;
                                break;
                            case CharClassifier.TokenType.Keyword:
                            case CharClassifier.TokenType.UserType:
                                newToken.color = TokenKind.Keyword;
                                newToken.type = 2u;
                                break;
                            default:
                                newToken.color = TokenKind.Text;
                                newToken.type = 1u;
                                break;
                        }
                        retTokens.Add(newToken);
                    }
                }
                localState = MultilineBlockMask | (int)tokenType;
            }
        }
        else
        {
            for (int j = 0; j < Tokens.Length; j++)
            {
                var basicToken = Tokens[j];
                var tokenText = basicToken.GetUntrimmedText(line);

                if (j == 0)
                    tokenOnIndex0 = tokenText;
                if (tokenText == ";")  // This is a single-line comment
                {
                    retTokens.Add(MakeToken(TokenCategory.Comment, Tokens[j].StartPos, line.Length, TokenKind.Comment));
                    break;
                }
                else if (tokenText == ":")
                {
                    // A ':' makes the line a label: earlier tokens are dropped and one token
                    // covers the line from column 0 to the colon.
                    retTokens.Clear();
                    retTokens.Add(MakeToken(TokenCategory.Label, 0, Tokens[j].EndPos, TokenKind.Identifier));
                }
                else if (tokenText == "." && j < Tokens.Length - 1)
                {
                    // A '.' consumes the following token too, and the directive token spans from
                    // column 0 through it.
                    j++;
                    retTokens.Add(MakeToken(TokenCategory.Directive, 0, Tokens[j].EndPos, TokenKind.Identifier));
                }
                else if (j == 0 && tokenText == "%" && line.Substring(basicToken.EndPos).TrimStart().ToLower().StartsWith("c-sdk"))
                {
                    int cSdkIndex = line.IndexOf("c-sdk", basicToken.EndPos, StringComparison.InvariantCultureIgnoreCase);
                    if (cSdkIndex < 0)
                        continue;
                    
                    // 5 is the length of "c-sdk", so the keyword token ends just after it.
                    retTokens.Add(MakeToken(TokenCategory.Keyword, basicToken.StartPos, cSdkIndex + 5, TokenKind.Keyword));
                    localState = MultilineBlockMask;
                    break;
                }
                else if (j == 0)
                {
                    retTokens.Add(MakeToken(TokenCategory.Keyword, Tokens[j].StartPos, Tokens[j].EndPos, TokenKind.Keyword));
                }
                else
                {
                    retTokens.Add(MakeToken(TokenCategory.Operand, Tokens[j].StartPos, Tokens[j].EndPos, TokenKind.Identifier));
                }
            }

            // For a jmp instruction, the last token of type 1 becomes type 5.
            if (tokenOnIndex0?.ToLower() == "jmp")
            {
                for (int j = retTokens.Count - 1; j >= 0; j--)
                {
                    var token = retTokens[j];
                    if (token.type == 1u)
                    {
                        token.type = 5u;
                        retTokens[j] = token;
                        break;
                    }
                }
            }
        }
        return retTokens;
    }
}

/// <summary>
/// Language service registration for .pio files; it does no parsing and uses ';' for line comments.
/// </summary>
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
    /// Each call returns a new tokenizer, so the user-type scanner is built once per tokenizer.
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

    readonly IParser parser = new NullParser();
    readonly CommentSettings commenter = new CommentSettings { LineStart = ";", UseLineComments = true };
    
    readonly ColorableItem2[] colorableItems = new ColorableItem2[]
        {
            new ColorableItem2("Identifier", ColorRole.Text, ColorRole.Background), new ColorableItem2("Keyword", ColorRole.Text, ColorRole.Background),
            new ColorableItem2("Comment", ColorRole.Text, ColorRole.Background),    new ColorableItem2("String", ColorRole.Text, ColorRole.Background),
            new ColorableItem2("User Types", ColorRole.Text, ColorRole.Background),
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
