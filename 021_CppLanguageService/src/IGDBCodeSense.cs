/*
 * Declares contracts that connect a language service to its editor host. IServiceWrapper is handed
 * to a language service through OnWrapperAttached and exposes the attached BaseLanguageService,
 * idle and window-handle callbacks, file opening, options, task lists, debugging state and an item
 * picker. ILineContext and IParseSource give read access to one line's text and to a parse's
 * inputs. Small structs carry preference indices and editor edit flags. NotificationDelegate
 * reports exceptions together with a criticality flag.
 */
using GalleRio;
using System.Collections.Generic;
using EnvDTE;
using System;
using System.Windows.Forms;
using Microsoft.VisualStudio.TextManager.Interop;
using CppProjectEngine.Interfaces;
using ZalmeZa.Editor.Bufferization.Stateless;
using ZalmeZa;
using Dravidor.LanguageServices.Interfaces;

/// <summary>
/// Leaving out the critical argument makes the report critical, because it defaults to true.
/// </summary>
public delegate void NotificationDelegate(Exception ex, bool critical = true);
public interface IImageCollector
{
    void AddImages(IImageItem image);
}

public interface ProjectLookup
{
    /// <summary>
    /// Maps a DTE solution and project pair to a project-engine VC project.
    /// </summary>
    IVCProject ResolveProject(Solution solution, Project project);
}

public interface IServiceWrapper
{
    BaseLanguageService Language { get; }
    void OnIdle(bool inModal);
    bool IsWindowHandle(IntPtr handle);
    ao Colorizer { get; }

    string GetFilePath(IVsTextLines pBuffer);

    void ApplyFlags(EditorFlags flags);
    /// <summary>
    /// Opens a file and positions the cursor in it.
    /// </summary>
    IOpenedSourceFileEditor OpenSourceFileEditor(string path, TextSpan2 cursorPosition, bool tryHarder = true, bool forceAttachedState = false);

    bool IsDebugging { get; }

    object GetService(Type serviceType);

    CommandArgs Debugger { get; }

    ILanguageServiceImageList ImageList { get; }
    object GetOption(string key);
    void SetTasks(string path, CommentBasedTaskCollection[] taskLists);
    ServicePreferences Preferences { get; }
    x34 Options { get; }
    IFileExtensionSource[] SourceFiles { get; }

    Dravidor.LanguageServices.Interfaces.ISimpleSelectableEntity SelectItem(gi3 selectedDefinition, Dravidor.LanguageServices.Interfaces.ISimpleSelectableEntity[] alternatives);
}

public struct ServicePreferences
{
    public bool IsActive;
    public int StartIndex, EndIndex;
}

/// <summary>
/// These are three independent booleans, all false in a default instance.
/// </summary>
public struct EditorFlags
{
    public bool CanEdit;
    public bool CanSave;
    public bool IsDirty;
}

public interface ILineContext
{
    object Tag { get; }
    string GetText();
    int Length { get; }
    int GetOffset(int index);
    string GetFragment(TextSpan2 span);
}

public interface IParseSource
{
    ConfigurationEntry Scope { get; }
    gd Lexer { get; }
    void Rewind(int position);
    mp Buffer { get; }
    ParseReasonWrapper Reason { get; }
    zf2 Errors { get; }
    xy2 Cursor { get; }
}
