using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// The editor buffer as the tokenizers read it while colouring or classifying a line. Every call
/// reads the buffer as it is now, so one instance serves a colorizer for its whole life.
/// </summary>
class TokenColorState : ITextBuffer2
{
    readonly IVsTextLines _Buffer;
    readonly VisualGdbLanguageService _LanguageService;

    public TokenColorState(VisualGdbLanguageService languageService, IVsTextLines buffer)
    {
        _Buffer = buffer;
        _LanguageService = languageService;
    }

    public object Content => _Buffer;

    public string GetText()
    {
        return _Buffer.GetText(new SourceRange(new SourceCoordinates(0, 0), new SourceCoordinates(int.MaxValue, int.MaxValue)), true);
    }

    public int LineCount
    {
        get
        {
            ErrorHandler.ThrowOnFailure(_Buffer.GetLineCount(out int count));
            return count;
        }
    }

    public int GetLineLength(int line)
    {
        ErrorHandler.ThrowOnFailure(_Buffer.GetLengthOfLine(line, out int length));
        return length;
    }

    public string GetRangeText(SourceRange range)
    {
        return _Buffer.GetText(range, true);
    }

    public string GetDocumentPath()
    {
        return _LanguageService.GetSource(_Buffer)?.GetFilePath();
    }
}
