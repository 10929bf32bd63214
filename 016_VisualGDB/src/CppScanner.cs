using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// Supplies the editor's colorizer with the tokens of one line at a time, as the language
/// service's tokenizer splits it; SetSource selects the line and each Scan call returns the next
/// token. The tokenizer state is passed from line to line through the colorizer's state value.
/// </summary>
class CppScanner : IScanner, IDisposable
{
    public readonly ITokenizer Tokenizer;
    readonly SourceFile _Owner;
    readonly TokenColorState _Buffer;
    IEnumerable<NativeTokenInfo> _LineTokens;
    IEnumerator<NativeTokenInfo> _TokenEnumerator;
    string _Line;

    public CppScanner(IVsTextLines buffer, ITokenizer tokenizer, SourceFile owner, VisualGdbLanguageService languageService)
    {
        Tokenizer = tokenizer;
        _Owner = owner;
        _Buffer = new TokenColorState(languageService, buffer);
    }

    public bool ScanTokenAndProvideInfoAboutIt(TokenInfo tokenInfo, ref int state)
    {
        if (tokenInfo == null)
            return false;

        // The line is tokenized on the first Scan after SetSource, not in SetSource itself, as the
        // editor expects of a scanner.
        if (_LineTokens == null || _TokenEnumerator == null)
        {
            if (Tokenizer == null)
                return false;
            _LineTokens = Tokenizer.TokenizeLine(_Buffer, _Line, ref state, _Owner?.Extension);
            if (_LineTokens == null)
                return false;
            _TokenEnumerator = _LineTokens.GetEnumerator();
        }

        if (!_TokenEnumerator.MoveNext())
            return false;

        TokenConversions.FillTokenInfo(_TokenEnumerator.Current, tokenInfo);
        return true;
    }

    public void SetSource(string source, int offset)
    {
        _Line = source;
        Reset();
    }

    void Reset()
    {
        _TokenEnumerator?.Dispose();
        _TokenEnumerator = null;
        (_LineTokens as IDisposable)?.Dispose();
        _LineTokens = null;
    }

    public void Dispose()
    {
        Reset();
    }
}
