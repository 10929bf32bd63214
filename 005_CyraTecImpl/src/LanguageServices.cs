/*
 * Splits one editor line into classified tokens and carries an int State from one line to the
 * next. A line made of "%" followed by "c-sdk" sets the CodeBlockState bit. Until a line beginning
 * "%}" clears it, each line is highlighted by the annotated classifier taken from the active host,
 * and that classifier's state is packed into the low 16 bits. Outside a block, the plain
 * classifier's matches become tokens: the first word is at one level and later words at another.
 * ';' ends scanning, ':' restarts the list as one leading span, and '.' joins with the word after
 * it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor.LanguageServices.Interfaces;

internal class MakeScanner : IMemberProvider
{
    /// <summary>
    /// Flag bit marking that the previous line left the scanner inside a %c-sdk block. The low 16
    /// bits alongside it hold the annotated classifier's state.
    /// </summary>
    private const int CodeBlockState = 0x40000000;

    private CharClassifier annotatedClassifier;
    private CharClassifier classifier = new CharClassifier(null, false);

    /// <summary>
    /// Built lazily from the active host's annotated keywords. While the host, the keyword source
    /// or the keyword string is missing, or the lookup throws, the method returns null and tries
    /// again on the next call.
    /// </summary>
    private CharClassifier GetAnnotatedClassifier()
    {
        if (annotatedClassifier == null)
        {
            try
            {
                string keywords = BackgroundTaskQueue.Instance.GetActiveHost()?.GetKeywordSource()?.GetAnnotatedKeywords();
                if (keywords != null)
                    annotatedClassifier = new CharClassifier(keywords, false);
            }
            catch
            {
            }
        }
        return annotatedClassifier;
    }

    /// <summary>
    /// Takes an exclusive end and stores an inclusive one. For example, start 4 and end 6 give a
    /// token covering columns 4 to 5.
    /// </summary>
    private static ClassifiedToken CreateToken(OrdinalLevel level, int start, int end, TokenType type)
    {
        return new ClassifiedToken { flags = (uint)level, start = start, end = end - 1, tokenType = type };
    }

    public IEnumerable<ClassifiedToken> GetMembers(ISymbolSource source, string line, ref int State, IEditSession session)
    {
        List<ClassifiedToken> result = new List<ClassifiedToken>();
        KeywordKind engineState = (KeywordKind)1;
        // The plain-classifier matches are computed before the block test. Inside a block they are
        // replaced by the annotated classifier's results.
        KeywordMatch[] items = classifier.HighlightString(line, ref engineState, false);
        string keyword = null;

        if ((State & CodeBlockState) != 0)
        {
            // The closing marker is tested on the trimmed line but located on the raw line. The
            // two-character token then sits at its real column, and State 0 leaves the block.
            if (line.Trim().StartsWith(@"%}"))
            {
                int offset = line.IndexOf(@"%}");
                if (offset >= 0)
                    result.Add(CreateToken(OrdinalLevel.Second, offset, offset + 2, TokenType.Kind2));

                State = 0;
            }
            else
            {
                CharClassifier HighlightEngine = GetAnnotatedClassifier();
                // Restores the annotated classifier's state from the low 16 bits of the previous
                // line's State.
                engineState = (KeywordKind)(State & 0xffff);
                if (HighlightEngine != null)
                {
                    items = HighlightEngine.HighlightString(line, ref engineState, true);

                    foreach (KeywordMatch item in items)
                    {
                        // depth is set from engineState after HighlightString has run over the
                        // whole line. Every token on the line therefore carries the end-of-line
                        // state, shifted into the top byte.
                        ClassifiedToken newItem = new ClassifiedToken
                        {
                            start = item.Start,
                            end = item.End - 1,
                            depth = (int)engineState << 24
                        };
                        switch (item.Kind)
                        {
                            case (KeywordKind)11:
                                newItem.tokenType = TokenType.Kind10;
                                newItem.flags = 3u;
                                break;
                            case (KeywordKind)6:
                            case (KeywordKind)7:
                            case (KeywordKind)8:
                                newItem.tokenType = TokenType.Kind5;
                                newItem.flags = 4u;
                                break;
                            case (KeywordKind)5:
                            case (KeywordKind)9:
                                newItem.tokenType = TokenType.Kind2;
                                newItem.flags = 2u;
                                break;
                            default:
                                newItem.tokenType = TokenType.Kind1;
                                newItem.flags = 1u;
                                break;
                        }
                        result.Add(newItem);
                    }
                }

                // Keeps the block flag and saves the classifier state for the next line. If no
                // annotated classifier is available, the restored state is passed through
                // unchanged.
                State = CodeBlockState | (int)engineState;
            }
        }
        else
        {
            for (int i = 0; i < items.Length; i++)
            {
                KeywordMatch item = items[i];

                string statement = item.GetText(line);
                if (i == 0)
                    keyword = statement;

                // ';' produces one token from its position to the end of the line and stops
                // scanning, so later matches get no tokens.
                if (statement == ";")
                {
                    result.Add(CreateToken(OrdinalLevel.Third, items[i].Start, line.Length, TokenType.Kind10));
                    break;
                }

                // ':' discards all earlier tokens and puts in their place one span from column 0
                // through the colon. For example, "loop: x" with ':' at column 4 gives a token
                // covering 0 to 4.
                if (statement == ":")
                {
                    result.Clear();
                    result.Add(CreateToken(OrdinalLevel.Fifth, 0, items[i].End, TokenType.Kind3));
                }
                else if (statement == "." && i < items.Length - 1)
                {
                    // Skips past the word after '.' and adds a span from column 0 through that
                    // word. Tokens already in the list are kept.
                    i++;
                    result.Add(CreateToken(OrdinalLevel.Fourth, 0, items[i].End, TokenType.Kind3));
                }
                else
                {
                    // "%" as the first match, followed after optional spaces by "c-sdk" in any
                    // case, opens a block. The token runs from '%' through the five characters of
                    // "c-sdk", State becomes just the flag, and the rest of the line is ignored.
                    if (i == 0 && statement == "%" && line.Substring(item.End).TrimStart().ToLower().StartsWith("c-sdk"))
                    {
                        int c_sdk_offset = line.IndexOf("c-sdk", item.End, StringComparison.InvariantCultureIgnoreCase);
                        if (c_sdk_offset < 0)
                            continue;

                        result.Add(CreateToken(OrdinalLevel.Second, item.Start, c_sdk_offset + 5, TokenType.Kind2));
                        State = CodeBlockState;

                        break;
                    }

                    if (i == 0)
                        result.Add(CreateToken(OrdinalLevel.Second, items[i].Start, items[i].End, TokenType.Kind2));
                    else
                        result.Add(CreateToken(OrdinalLevel.First, items[i].Start, items[i].End, TokenType.Kind3));
                }
            }

            // When the first word is "jmp" in any case, the last token whose flags equal 1 is
            // given flags 5. ClassifiedToken is copied out, changed and written back into the
            // list.
            if (keyword?.ToLower() == "jmp")
            {
                for (int j = result.Count - 1; j >= 0; j--)
                {
                    var token = result[j];
                    if (token.flags == 1u)
                    {
                        token.flags = 5u;
                        result[j] = token;
                        break;
                    }
                }
            }
        }

        return result;
    }
}
