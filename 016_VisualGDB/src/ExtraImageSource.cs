using System;
using Dravidor.LanguageServices.Interfaces;

/// <summary>
/// Both base interfaces are inherited, so every implementation must also supply Dispose and the
/// ILanguageServiceExtensions members.
/// </summary>
internal interface ExtraImageSource : IDisposable, ILanguageServiceExtensions
{
    IParser Parser { get; }

    CommentSettings Commenter { get; }

    ColorableItem2[] ColorableItems { get; }

    ITokenizer GetTokenizer();

    string Name { get; }

    string FormatFilterList { get; }

    ISourceFile CreateSourceFileExtension(IDocumentHandle2 document);

    ILogger DebugLogger { get; }

    bool SupportsExtendedCompletionInterfaces { get; }

    void OnWrapperAttached(VisualGdbLanguageService wrapper);

    ExtraImageEnum[] ExtraImageEnumsForImageList { get; }

    bool SupportAutoBracesAroundSelection { get; }

    IImageListProvider ImageListProvider { get; }

    ICodeMapBackend CodeMapBackend { get; }

    bool SupportsSecondaryParsingThread { get; }

    AdaptiveReparseOptions AdaptiveReparseSettings { get; }

    bool ShouldCancelParse(ParseReasonWrapper reason);

    /// <summary>
    /// Disposing the returned object ends the suppression; hold it in a using block so it is
    /// released even when an exception escapes.
    /// </summary>
    IDisposable SuppressTopLevelBarChanges();
}

internal interface EditorHost : ExtraImageSource, IDisposable, ILanguageServiceExtensions
{
    CustomPresenterFactory CustomSuggestionPresenterFactory { get; }

    void BindSessionParametersToPersistentSettings(ISessionEvents session);
}

internal interface ExpressionResolver : ExtraImageSource, IDisposable, ILanguageServiceExtensions
{
    /// <summary>
    /// C# requires start and end to be assigned on every return, so read them only when the method
    /// returns true.
    /// </summary>
    bool TryGetFullExpression(string line, int position, out int start, out int end);
}

public interface IImageListProvider
{
    int ErrorImageIndex { get; }

    int WarningImageIndex { get; }

    int NoteImageIndex { get; }

    System.Windows.Forms.ImageList CreateImageList();
}

public interface ICodeMapBackend
{
    GalleRio.CodeMapGoToHandler ActivationHandler { get; }

    GalleRio.ICodeMapCommand[] Commands { get; }

    Guid CommandSetGuid { get; }

    int CommandId { get; }

    int MenuId { get; }

    bool AlwaysShowBackup { get; }

    event Action<string> StatusChanged;
}

/// <summary>
/// The comment delimiters of a language, as the editor's comment format takes them:
/// UseLineComments tells whether LineStart is used for commenting out lines.
/// </summary>
public struct CommentSettings
{
    public string LineStart;
    public string BlockStart;
    public string BlockEnd;
    public bool UseLineComments;
}

/// <summary>
/// Plain fields with no validation, in the order of the settings' AdaptiveReparseSettings
/// (ParseTimeMultiplier, MinInterval, MinDelayAfterTyping, ExtraDelay) that the C/C++ service
/// fills them from and the language service's background reparse reads them as.
/// </summary>
public struct AdaptiveReparseOptions
{
    public bool Enabled;
    public int Ratio;
    public int AbsoluteDelayThreshold;
    public int ModificationIdleTimeout;
    public int MinCheckDelayMs;
}
