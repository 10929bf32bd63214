/*
 * Declares the host services that the language tooling uses: editor and document access, theming,
 * project documents, comment-task reporting and idle notifications. The interface has no behaviour
 * of its own.
 */
using System;
using CppProjectEngine.Interfaces;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa.Editor.Coordinates;
using Dravidor.LanguageServices.Interfaces;

internal interface IServiceHost
{
    ExtraImageSource Configuration2 { get; }

    void OnIdle(bool periodic);

    bool ThemeWindow(IntPtr hwnd);

    ThemeProviderBase FontsAndColors { get; }

    string ResolveDocumentPath(IVsTextLines buffer);

    void ApplyErrorListSettings(ErrorListSettings settings);

    /// <summary>
    /// A call that passes only a path and a range gets activate true and preview false.
    /// </summary>
    IOpenedSourceFileEditor OpenSourceFile(string path, SourceRange range, bool activate = true, bool preview = false);

    bool IsDebugging { get; }

    object GetService(Type serviceType);

    GalleRio.ICodeMapProvider CodeMap { get; }

    ILanguageServiceImageList ImageList { get; }

    object GetProjectDocument(string path);

    void ReportCommentTasks(string path, CommentBasedTaskCollection[] tasks);

    EditorPreferences Preferences { get; }

    DocumentSourceBase DocumentManager { get; }

    IDocumentHandle2[] LiveSources { get; }
}

/// <summary>
/// IsValid tells whether Start and End hold a span. In default(SpanInfo), IsValid is false and both
/// bounds are zero.
/// </summary>
public struct SpanInfo
{
    public bool IsValid;
    public int Start;
    public int End;
}

/// <summary>
/// Each bool defaults to false, so an unset ParseFlags has all three switches off.
/// </summary>
public struct ParseFlags
{
    public bool ShowWarnings;
    public bool ShowMessages;
    public bool ShowErrors;
}
