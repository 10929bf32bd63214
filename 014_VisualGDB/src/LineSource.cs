/*
 * Wraps an editor text buffer as a text source for the tokenizer and exposes the raw buffer
 * through Buffer.
 */
using System;

class LineSource : TextSourceBase
{
    private Microsoft.VisualStudio.TextManager.Interop.IVsTextLines buffer;
    private CppLanguageService2 languageService;
    private string cachedText;
    private readonly int lineCount;

    public LineSource(CppLanguageService2 languageService, Microsoft.VisualStudio.TextManager.Interop.IVsTextLines b)
    {
        this.languageService = languageService;
        this.buffer = b;
    }

    #region TextSourceBase Members

    public object Buffer
    {
        get
        {
            return this.buffer;
        }
    }

    public string GetText()
    {
        // The first call fetches the text through the language service and stores it, and every
        // later call returns that same stored string.
        return (this.cachedText != null) ? this.cachedText : (this.cachedText = languageService.y1(this.buffer));
    }
    public int Length
    {
        get
        {
            return this.lineCount;
        }
    }
    #endregion
}
