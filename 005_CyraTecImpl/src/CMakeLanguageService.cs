/*
 * Describes CMake editing to a host that calls in through the ILanguageHost members. It supplies
 * six color items, a parse-context factory, a per-call token scanner and comment settings.
 * ShouldParse decides which parse requests are acted on, and TryFindRange finds ENV{...} spans
 * around a position. Initialize stores the host, and GetPropertyValue reads options through it, so
 * Initialize must run before any option is read. Most of the other members return fixed values or
 * do nothing.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor.LanguageServices.Interfaces;

[Guid("0B2BFC6E-BEAA-47D9-9AF0-8207B55E6950")]
public class CMakeLanguageService : IRangeFinder, ILanguageHost, IDisposable
{
    public const string LanguageName2 = "CMake";
    public const string FileExtension2 = ".cmake";

    readonly IParseContextFactory _compiler;
    readonly ProjectInfo _commentSettings;
    readonly ColorItem[] _syntheticClassifiers;
    private IIdeHost _languageService;

    public bool IsBusy => false;

    public IDisposable CreateScope()
    {
        return null;
    }

    /// <summary>
    /// Stores into slot (int)type - 1 because ColorItemKind starts at 1. For example, Identifier
    /// (1) goes to slot 0 and VariableReferenceInLiteral (6) goes to slot 5. The name is used both
    /// as the item's name and as its display name.
    /// </summary>
    private void FillClassifier(ColorItemKind type, string name, ClassificationTone foregroundTone, ClassificationTone backgroundTone, SpanOptions options = SpanOptions.None, string altColorName = null, Color color = default(Color), Color colorBG = default(Color))
    {
        _syntheticClassifiers[(int)type - 1] = new ColorItem(name, name, foregroundTone, backgroundTone, color, colorBG, options, altColorName, null, null);
    }

    public CMakeLanguageService(bool IsCPPEditor)
    {
        _compiler = new CMakeQuickInfoSource(this);
        _commentSettings = new ProjectInfo { guid = "#", isEnabled = true };
        // The array is sized from the enum's member count, so adding a ColorItemKind member
        // without a matching FillClassifier call leaves that slot null.
        _syntheticClassifiers = new ColorItem[Enum.GetValues(typeof(ColorItemKind)).Length];
        FillClassifier(ColorItemKind.Identifier, "Identifier", ClassificationTone.Tone23, ClassificationTone.Tone1, SpanOptions.None);
        FillClassifier(ColorItemKind.Keyword, "Keyword", ClassificationTone.Tone15, ClassificationTone.Tone1, SpanOptions.None);
        FillClassifier(ColorItemKind.Comment, "Comment", ClassificationTone.Tone5, ClassificationTone.Tone1, SpanOptions.None);
        FillClassifier(ColorItemKind.String, "String", ClassificationTone.Tone4, ClassificationTone.Tone1, SpanOptions.None);
        // Only the two variable-reference items get this background, and the constructor flag
        // chooses which of the two colors is used.
        Color target = IsCPPEditor ? (Color.FromArgb(89, 89, 59)): (Color.FromArgb(253, 251, 172));
        FillClassifier(ColorItemKind.VariableReference, "CMake Variable Reference", ClassificationTone.Tone23, ClassificationTone.Tone14, SpanOptions.None, null, default(Color), target);
        FillClassifier(ColorItemKind.VariableReferenceInLiteral, "CMake Variable Reference in Literal", ClassificationTone.Tone4, ClassificationTone.Tone14, SpanOptions.Inline, null, default(Color), target);
    }

    public IParseContextFactory ParseFactory => _compiler;
    public ProjectInfo ProjectInfo => _commentSettings;
    public ColorItem[] ColorItems => _syntheticClassifiers;

    public IMemberProvider GetMemberProvider()
    {
        return new CMakeTokenScanner();
    }

    public string LanguageName => LanguageName2;

    public string FileExtension => "CMake files (*.cmake)\n*.cmake\n";

    public IEditSession OpenSession(string path)
    {
        return null;
    }

    public void Dispose()
    {
    }

    public bool IsSupported => false;

    public void LogMessage(string message)
    {
    }

    public bool IsDebugEnabled => true;

    public IIdeHost LanguageService
    {
        get { return _languageService; }
        private set { _languageService = value; }
    }

    public void Initialize(IIdeHost host)
    {
        LanguageService = host;
    }

    public void SetImageList(ImageList imageList)
    {
    }

    public bool IsCodeSenseEnabled => false;

    public IIconMetrics IconMetrics => null;

    public ICodeMapMenu CodeMapMenu => null;

    public SelectionState CurrentSelection => default(SelectionState);

    public void SetActiveFile(IVsTextView View, string FilePath)
    {
    }

    public bool ShouldParse(ParseReasonWrapper Reason)
    {
        // Parsing is requested only when the reported host version is at least 16, and then only
        // for the five listed reasons. Every other case returns false.
        if (BackgroundTaskQueue.Instance.GetVisualStudioVersion() >= 16)
        {
            if (Reason == ParseReasonWrapper.QuickInfo ||
                Reason == ParseReasonWrapper.MemberSelect ||
                Reason == ParseReasonWrapper.DisplayMemberList ||
                Reason == ParseReasonWrapper.MemberSelectAndHighlightBraces ||
                Reason == ParseReasonWrapper.CompleteWord)
                return true;
        }
        return false;
    }

    public void ReportError(Exception e)
    {
    }

    public object GetPropertyValue(string str)
    {
        // Uses the host stored by Initialize, so a call before Initialize has no host to read
        // from.
        return LanguageService.ReadOption(str);
    }

    /// <summary>
    /// Looks backward from ePos for "ENV{", ignoring case, and forward from ePos for '}'. On
    /// success, sPos is the start of ENV and endPos is one past the brace. Any exception, such as
    /// ePos outside the string, makes the method return false.
    /// </summary>
    public bool TryFindRange(string s, int ePos, out int sPos, out int endPos)
    {
        sPos = 0;
        endPos = 0;
        try
        {
            sPos = s.LastIndexOf("ENV{", ePos, StringComparison.InvariantCultureIgnoreCase);
            endPos = s.IndexOf('}', ePos);
            // Requiring the first '}' after ENV{ to be the one found from ePos ensures the
            // position lies inside one ENV{...} block and not after an earlier block has closed.
            if (sPos != -1 && endPos != -1 && s.IndexOf('}', sPos) == endPos)
            {
                // ENV must start the string or follow a character that CharClass.IsCMakeToken
                // rejects, so ENV at the end of a longer word does not match.
                if (sPos == 0 || !CharClass.IsCMakeToken(s[sPos - 1]))
                {
                    endPos = endPos + 1;
                    return true;
                }
            }
        }
        catch (Exception)
        {
        }
        return false;
    }

    public enum ColorItemKind
    {
        Identifier = 1,
        Keyword = 2,
        Comment = 3,
        String = 4,
        VariableReference = 5,
        VariableReferenceInLiteral = 6,
    }
}
