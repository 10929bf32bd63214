/*
 * Registers a language for .pio files with the host while switching its features off: IsSupported,
 * debugging, code sense and ShouldParse all report false, OpenSession and CreateScope return null,
 * and the setters and Initialize do nothing. The fields hold what the host can still read: a parse
 * factory that yields default contexts, a ProjectInfo and five color items.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor.LanguageServices.Interfaces;

[Guid("C16657CD-9D0A-437E-A13F-4B76D7AF333C")]
public class PioLanguageService : ILanguageHost, IDisposable
{
    public const string LanguageName3 = "Raspberry Pi PIO";
    public const string FileExtension3 = ".pio";

    /// <summary>
    /// Each Create call returns default(ParseContext), whatever the request or the manual and
    /// background flags.
    /// </summary>
    private readonly IParseContextFactory _compiler = new NullColorizer();
    /// <summary>
    /// Only guid and isEnabled are set, so name and path stay null.
    /// </summary>
    private readonly ProjectInfo _commentSettings = new ProjectInfo { guid = ";", isEnabled = true };

    /// <summary>
    /// All five items pass the same two tones and two nulls, so they differ only by name.
    /// </summary>
    private readonly ColorItem[] _syntheticClassifiers = new ColorItem[] {
        new ColorItem("Identifier", ClassificationTone.Tone23, ClassificationTone.Tone24, null, null),
        new ColorItem("Keyword", ClassificationTone.Tone23, ClassificationTone.Tone24, null, null),
        new ColorItem("Comment", ClassificationTone.Tone23, ClassificationTone.Tone24, null, null),
        new ColorItem("String", ClassificationTone.Tone23, ClassificationTone.Tone24, null, null),
        new ColorItem("User Types", ClassificationTone.Tone23, ClassificationTone.Tone24, null, null),
    };

    public IDisposable CreateScope()
    {
        return null;
    }

    public IParseContextFactory ParseFactory => _compiler;

    public ProjectInfo ProjectInfo => _commentSettings;

    public ColorItem[] ColorItems => _syntheticClassifiers;

    public string LanguageName => LanguageName3;

    /// <summary>
    /// Unlike FileExtension3, this is a filter string: a description line and then a pattern line,
    /// each ended by a newline.
    /// </summary>
    public string FileExtension => "Raspberry Pi PIO files (*.pio)\n*.pio\n";

    public bool IsSupported => false;

    public bool IsDebugEnabled => false;

    public bool IsCodeSenseEnabled => false;

    public IIconMetrics IconMetrics => null;

    public ICodeMapMenu CodeMapMenu => null;

    public bool IsBusy => false;

    public SelectionState CurrentSelection => default(SelectionState);

    public IEditSession OpenSession(string path)
    {
        return null;
    }

    public void Dispose()
    {
    }

    public IMemberProvider GetMemberProvider()
    {
        // Each call returns a new MakeScanner.
        return new MakeScanner();
    }

    public void SetImageList(ImageList imageList)
    {
    }

    public void LogMessage(string message)
    {
    }

    public void SetActiveFile(IVsTextView View, string FilePath)
    {
    }

    public void Initialize(IIdeHost host)
    {
    }

    public void ReportError(Exception e)
    {
    }

    public bool ShouldParse(ParseReasonWrapper Reason)
    {
        return false;
    }

    private class NullColorizer : IParseContextFactory
    {
        public ParseContext Create(IParseRequest request, bool isManual, bool isBackground)
        {
            return default(ParseContext);
        }
    }
}
