/*
 * Colours editor lines for the language service. When the scanner is a CppScanner whose tokenizer
 * is a LineTokenizer, each line is tokenized directly and the token colours are written into the
 * attribute array. Any other scanner leaves the work to the base colorizer, under a lock. Closing
 * notifies the owner through a callback, disposes the scanner and drops the buffer.
 */
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.Runtime.InteropServices;

class LineColorizer : Colorizer
{
    internal IVsTextLines TextLines;
    public delegate void ColorizerCloseHandler(LineColorizer self);
    readonly ColorizerCloseHandler callback;
    readonly SourceFile sourceFile;
    VisualGdbLanguageService languageService;
    readonly bool tokenizeFlag;
    /// <summary>
    /// Serializes the base-class colouring calls that go through the Scanner.
    /// </summary>
    readonly object ScannerLock = new object();
    public LineColorizer(VisualGdbLanguageService languageService, IVsTextLines buffer, IScanner scanner, ColorizerCloseHandler onReadyToReset, SourceFile sourceFile, bool tokenizeFlag = false) : base(languageService, buffer, scanner)
    {
        TextLines = buffer;
        this.languageService = languageService;
        this.tokenizeFlag = tokenizeFlag;
        // Kept for this colorizer's lifetime and passed to every TokenizeLineEx call.
        tokenState = new TokenColorState(languageService, buffer);
        this.callback = onReadyToReset;
        this.sourceFile = sourceFile;
    }
    readonly TokenColorState tokenState;


    /// <summary>
    /// Returns the state after the line, which TokenizeLineEx updates through ref, so the next line
    /// starts from it. Example: for "int x;" with tokens at 0–2 and 4–4, position 3 becomes Text,
    /// and position 5, which no token covers, is filled with Text after the loop.
    /// </summary>
    public override int ColorizeLine(int _iLineNumber, int _iLength, IntPtr _pszText, int _iState, uint[] _pAttributes)
    {

        var _pScanner = Scanner as CppScanner;
        if(_pScanner!=null)
            if (_pScanner.Tokenizer is LineTokenizer ts)
            {
                int pos = 0;
                try
                {
                    var text = Marshal.PtrToStringUni(_pszText, _iLength);
                    foreach (var tok in ts.TokenizeLineEx(tokenState, _iLineNumber, text, ref _iState, sourceFile?.Extension, tokenizeFlag))
                    {
                        if (_pAttributes != null)
                        {
                            uint value = tok.Color;
                            // The gap before each token is filled as plain text, and the token
                            // fills the range from StartIndex to EndIndex inclusive.
                            while (pos < tok.StartIndex)
                                _pAttributes[pos++] = (uint)TokenColor.Text;

                            while (pos <= tok.EndIndex)
                                _pAttributes[pos++] = value;
                        }
                    }
                }
                catch { }
                    // Any exception from tokenizing or from writing into _pAttributes is
                    // swallowed. The positions still left, up to the shorter of the line and the
                    // array, are then coloured as plain text.
                    if (_pAttributes != null)
                    {
                        int max = Math.Min(_iLength, _pAttributes.Length);
                        for (; pos < max; pos++)
                            _pAttributes[pos] = (uint)TokenColor.Text;
            }
                return _iState;

            }

        // Only the base-class paths take ScannerLock; the tokenizer path above runs without it.
        lock(ScannerLock)
            return base.ColorizeLine(_iLineNumber, _iLength, _pszText, _iState, _pAttributes);
    }

    public override int GetColorInfo(string pszText, int iState, int iLength)
    {
        lock(ScannerLock)
            return base.GetColorInfo(pszText, iState, iLength);
    }

    public override void CloseColorizer()
    {
        // The handler runs before the scanner is disposed and TextLines is cleared, so it still
        // sees this colorizer's buffer.
        this.callback?.Invoke(this);
        
        (Scanner as CppScanner)?.Dispose();
        TextLines = null;
        base.CloseColorizer();
    }
}
