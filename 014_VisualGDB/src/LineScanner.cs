/*
 * Feeds the editor one token per call for the single line most recently given to SetSource.
 * SetSource stores the line and throws away any token sequence left from the previous line. The
 * next ScanTokenAndProvideInfoAboutIt call runs the tokenizer over the stored line and keeps an
 * enumerator over the result. Each later call advances that enumerator by one token and fills the
 * caller's TokenInfo. The fields lineRangeSpans and tokenEnumerator carry this state between
 * calls, so SetSource must come before the scan of each line.
 */
using System;
using Microsoft.VisualStudio.Package;

class LineScanner : Microsoft.VisualStudio.Package.IScanner, IDisposable
{
    public readonly ILexer tokenizer;
    private readonly SourceFile owner;
    internal readonly Microsoft.VisualStudio.TextManager.Interop.IVsTextLines textLines;
    private System.Collections.Generic.IEnumerable<LexicalToken> lineRangeSpans;
    private System.Collections.Generic.IEnumerator<LexicalToken> tokenEnumerator;
    protected string source;
    protected int currentLine;
    /// <summary>
    /// Adapter that exposes the Microsoft.VisualStudio.TextManager.Interop.IVsTextLines buffer as a text source
    /// </summary>
    LineSource scanFile;

    public LineScanner(Microsoft.VisualStudio.TextManager.Interop.IVsTextLines b, ILexer p, SourceFile owner, CppLanguageService2 languageService)
    {
        this.owner = owner;
        // The buffer wrapper is built once here and handed to the tokenizer on every line.
        scanFile = new LineSource(languageService, b);
        textLines = b;
        tokenizer = p;
    }
    #region IScanner Members
    public bool ScanTokenAndProvideInfoAboutIt(Microsoft.VisualStudio.Package.TokenInfo tokenInfo, ref int state)
    {
        if (tokenInfo == null)
        {
            return false;
        }
        var e_local = this.tokenEnumerator;
        // A null sequence or enumerator means SetSource has run since the last tokenize, so the
        // line is tokenized now. The ref state reaches the tokenizer only here, once per line.
        if (this.lineRangeSpans == null || e_local == null)
        {
            if (this.tokenizer == null)
            {
                return false;
            }
            this.lineRangeSpans = this.tokenizer.TokenizeLine(scanFile, source, ref state, owner.Extension);
            // A null result leaves both fields null, so the next call tries to tokenize the same
            // line again.
            if (this.lineRangeSpans == null)
            {
                return false;
            }
            e_local = this.lineRangeSpans.GetEnumerator();
            this.tokenEnumerator = e_local;
        }
        // Returning false once the line's tokens run out tells the caller the line is finished.
        if (this.tokenEnumerator == null || !this.tokenEnumerator.MoveNext())
        {
            return false;
        }

        xs2.a(this.tokenEnumerator.Current, tokenInfo);
        return true;
    }
    /// <summary>
    /// Set a new source line to tokenize
    /// </summary>
    /// <param name="line"></param>
    /// <param name="lineNum"></param>
    /// <returns></returns>
    public void SetSource(string line, int lineNum)
    {
        this.source = line;
        this.currentLine = lineNum;

        //Important: do not create an enumerator right now since the documentation for IScanner.SetSource requires
        //that no expansive computation is made anywhere OTHER than during Scan()/FindTripleQuoteEndColumn()

        if (this.tokenEnumerator != null)
            this.tokenEnumerator.Dispose();
        this.tokenEnumerator = null;

        var x = lineRangeSpans as System.IDisposable;
        if (x != null)
            x.Dispose();
        this.lineRangeSpans = null;
    }
    #endregion

    #region IDisposable Members

    /// <summary>
    /// Releases the same per-line state that SetSource releases. A second call does nothing because
    /// both fields are already null.
    /// </summary>
    public void Dispose()
    {
        if (this.tokenEnumerator != null)
            this.tokenEnumerator.Dispose();

        tokenEnumerator = null;

        var x = lineRangeSpans as System.IDisposable;
        if (x != null)
            x.Dispose();
        this.lineRangeSpans = null;
    }

    #endregion
}
