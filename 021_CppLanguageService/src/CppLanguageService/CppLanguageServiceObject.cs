/*
 * Hosts a C/C++ language service inside the IDE. The constructor builds a FileSystemHelper core
 * through a private InnerHost adapter, registers editor colors, binds settings to the registry and
 * creates a ClangProjectManager that maps source files to project engines. Editor requests arrive
 * through the implemented interfaces and are routed to a project's CodeSenseEngine by
 * LookupProject or the project manager, then answered by InnerService. The core calls back out
 * through InnerHost for UI work, themes, navigation and settings. Members that use ServiceWrapper
 * need OnWrapperAttached to have run first, because the constructor leaves that property unset.
 * Nested types handle line tokenizing, online documentation lookup, snippet suggestions and
 * completion popups.
 */
using CppEngine.Statements;
using CppProjectEngine.CodeExplorer;
using CppProjectEngine.GUI.WPF;
using CppProjectEngine.Interfaces;
using CppProjectEngine.Settings;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.Win32;
using MeldeTia.Tools;
using Dravidor.GUI.WPF;
using Dravidor.LanguageServices.Interfaces;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using VisualGDB.Backend.Packages;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.WPF.IntelliSense;
using VisualGDB.WPF.SourceBars;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace CppLanguageService
{
    /// <summary>
    /// The static ActiveService field is set at the very end of the constructor, so it refers to
    /// the most recently constructed instance once that instance is fully set up.
    /// </summary>
    [Guid("F92A9961-F535-4F5C-A350-3C929D33C8F8")]
    public class CppLanguageServiceObject : ISuggestionSessionBinder, BaseLanguageService, IDisposable, ILanguageServiceExtensions, CodeDbEngineFactory, IVsExpansionEvents, ICppLanguageService, ICFLAGSDisplayer
    {
        /// <summary>
        /// Supplied by the host. SettingsFile is passed to the core as
        /// InnerHost.ClangFormatSettingsFile and is also compared against in
        /// IsMainClangFormatSettingsFile. SynchronizeSettings is called from
        /// SynchronizeSettingsWithVSSettings only when the formatting engine's synchronize option
        /// is on.
        /// </summary>
        public interface IClangFormatSettingsSynchronizer
        {
            string SettingsFile { get; }
            void SynchronizeSettings(VisualStudioPreferences prefs, CppLanguageServiceSettings settings);
        }

        /// <summary>
        /// Everything the service needs from its embedding package. The constructor reads DTE and
        /// ArgExtractor right away, while the remaining members are used later by InnerHost, the
        /// welcome flow and the settings code.
        /// </summary>
        public interface ICppLanguageServiceHost
        {
            EnvDTE.DTE DTE { get; }
            ProjectLookup VCProjectWrapperFactory { get; }
            IProjectArgumentExtractor ArgExtractor { get; }
            IProperty<bool> EnabledByDefault { get; }
            IClangFormatSettingsSynchronizer ClangFormatSettingsSynchronizer { get; }
            IAdvancedControlHost AdvancedControlHost { get; }

            IProjectHierarchyEvents ProjectLoadMonitor { get; }

            void ShowMEFWarning();
            ISymbolCacheFile CreateSymbolCacheFile(string fullPath);
            bool ShowCodeExplorerAutomatically { get; set; }
        }

        /// <summary>
        /// A settable value that raises ValueChanged, letting the host expose a live option such as
        /// EnabledByDefault.
        /// </summary>
        public interface IProperty<_Type>
        {
            _Type Value { get; set; }
            event Action<_Type> ValueChanged;
        }

        /// <summary>
        /// Adapts an EntityReferences to the simple selectable item shown by
        /// ShowEntitySelectionPopup. The selected wrapper carries Refs back to the caller.
        /// </summary>
        private class EntityWrapper : ISimpleSelectableEntity
        {
            public EntityReferences Refs;

            public EntityWrapper(EntityReferences r, ILanguageServiceImageList imageList)
            {
                Refs = r;
                // The renderer may return null for a tag without an image, and in that case Icon
                // stays null rather than holding an empty WPF image.
                var image = CodeImageRenderer.GetFullColorImage((ICodeImageList)imageList, r.Entity.Tag);
                Icon = image == null ? null : WPFTools.ToWPFImage(image);
            }

            public BitmapImage Icon { get; }
            public string Text => Refs.Entity.GetFQN();
        }

        /// <summary>
        /// The callback surface that the FileSystemHelper core uses to reach the IDE. Nearly every
        /// member forwards to the owning service's Host, ServiceWrapper or ProjectManager, so those
        /// members only work once the owner has been constructed and a wrapper attached.
        /// </summary>
        private class InnerHost : ICppProjectServiceHost, IColorThemeProvider
        {
            private CppLanguageServiceObject _Service;
            private ColorTheme? _Theme;
            /// <summary>
            /// Guards ShowSmartTagWarningIfNotAlreadyShown, so the MEF warning is shown at most
            /// once per InnerHost instance.
            /// </summary>
            bool _SmartTagWarningShown;

            public ResourceDictionary ControlStyleDictionary { get; } = BackgroundWork.LoadCppResources();
            public IPreferenceSource Preferences { get; } = new IDEPreferences(null, false);

            public InnerHost(CppLanguageServiceObject cppLanguageServiceObject, ProductFeatures features)
            {
                _Service = cppLanguageServiceObject;
                Features = features;
            }

            public string ProductAppDataDirectory => BackgroundWork.GetApplicationDataFolder();
            
            public string ClangFormatSettingsFile => _Service.Host.ClangFormatSettingsSynchronizer.SettingsFile;
            
            /// <summary>
            /// The solution is read through the DTE, which has to be done on the UI thread, so the
            /// lambda is run there even when the core asks from a worker thread.
            /// </summary>
            public string WorkspacePath => BackgroundWork.FindRunningActionOnUIThread(()=>_Service.Host.DTE.Solution.FullName);

            public ILanguageServiceImageList CodeCompletionImageList => _Service.ServiceWrapper.ImageList;
            /// <summary>
            /// Reports false when no Code Explorer controller exists yet, instead of throwing.
            /// </summary>
            public bool HasActiveSymbolBrowser => _Service.InnerService.GetCodeExplorerController()?.IsActive() ?? false;

            public bool ShowCodeExplorerAutomatically
            {
                get => _Service.Host.ShowCodeExplorerAutomatically;
                set => _Service.Host.ShowCodeExplorerAutomatically = value;
            }

            public ProductFeatures Features { get; }

            public IProjectSettingsAccessor AccessCodeSenseSettings(string projectFileName) => _Service.ProjectManager.GetProjectSettingsAccessor(projectFileName);

            public IUIInvoker Invoker => BackgroundWork.UIInvoker.AsAsynchronous();

            public bool CanModifyCodeSenseSettings(string projectPath) => _Service.ProjectManager.CanAccessSettings(projectPath);
            public ISymbolCacheFile CreateSymbolCacheFile(string path) => _Service.Host.CreateSymbolCacheFile(path);
            /// <summary>
            /// Returns null when the project manager has no engine for the file, or when that
            /// engine is not a ProjectCodeSense.
            /// </summary>
            public CodeSenseEngine FindProjectForSourceFile(string file) => (_Service.ProjectManager.GetEngineForFile(file, null, null) as ProjectCodeSense)?.Engine;
            public bool IsDebugging => _Service.IsDebugging;
            public IDocumentManager DocumentManager => _Service.ServiceWrapper.Options;
            public ColorTheme GetTheme()
            {
                // The theme is built on first request and then cached in _Theme. Nothing in this
                // class clears it, so later editor color changes are not picked up by this host.
                if (!_Theme.HasValue)
                {
                    var t = _Service.ServiceWrapper.Colorizer.GetEditorBackground();
                    var outline = _Service.ServiceWrapper.Colorizer.GetOutlineColor();
                    ColorThemeSet set = default;

                    // Each call fills the foreground and background of one ColorThemeSet entry
                    // through its out parameters. The struct starts as default, so any entry the
                    // colorizer does not fill keeps default colors.
                    _Service.ServiceWrapper.Colorizer.FindColorableItem(ThemeColorKind.DefaultText, out set.DefaultText.Foreground, out set.DefaultText.Background);
                    _Service.ServiceWrapper.Colorizer.FindColorableItem(ThemeColorKind.Highlight, out set.Highlight.Foreground, out set.Highlight.Background);
                    _Service.ServiceWrapper.Colorizer.FindColorableItem(ThemeColorKind.Progress, out set.Progress.Foreground, out set.Progress.Background);
                    _Service.ServiceWrapper.Colorizer.FindColorableItem(ThemeColorKind.Warning, out set.Warning.Foreground, out set.Warning.Background);
                    _Theme = new ColorTheme
                    {
                        EditorBackground = t.Style,
                        Outline = new OutlineColors { Primary = outline.GetPrimaryColor(), Secondary = outline.GetSecondaryColor() },
                        Colors = set,
                        CommonRange = _Service.ServiceWrapper.Colorizer.GetCommonRangeColor()
                    };
                }

                return _Theme.Value;
            }

            public void ReattachToProjectIfFound(string projectPath) => _Service.ProjectManager.RefreshProjectByPath(projectPath);

            public void ReportCommentTasksForProject(string fullPath, CommentBasedTaskCollection[] tasks) => 
                Invoker.Invoke(()=>_Service.ServiceWrapper.SetTasks(fullPath, tasks));

            public void ShowSmartTagWarningIfNotAlreadyShown()
            {
                // The flag is set before the warning is shown, so a warning call that throws still
                // counts as shown.
                if (!_SmartTagWarningShown)
                {
                    _SmartTagWarningShown = true;
                    _Service.Host.ShowMEFWarning();
                }
            }

            public IOpenedSourceFileEditor GoTo(string fileName, TextSpan2 span, bool openInDesigner)
            {
                // A null file name means "return to the editor": the active document is
                // reactivated if there is one, and no editor object is returned.
                if(fileName == null)
                {
                    _Service.DTE.ActiveDocument?.Activate();
                    return null;
                }
                return _Service.ServiceWrapper.OpenSourceFileEditor(fileName, span, true, openInDesigner);
            }

            public void PreviewChangesInteractively(PreviewChangesRequest rq)
            {
                // The preview is driven by the IDE's preview-changes service. PreviewChangesEngine
                // gets the request together with the owning service.
                var previewEngine = _Service.GetService<SVsPreviewChangesService, IVsPreviewChangesService>();
                previewEngine.PreviewChanges(new PreviewChangesEngine(rq, _Service));
            }

            public void OpenCodeExplorer(bool globalsMode, string selectionFQN)
            {
                // Does nothing unless the Code Explorer tool window already exists and exposes a
                // controller.
                if (BackgroundWork.UIInvoker.GetToolWindowManager().FindToolWindow(ToolWindowKind.CodeExplorer) is ICodeExplorerToolControl ctl &&
                    ctl.Controller is ICodeExplorerController ctr)
                {
                    // Any failure while switching views is swallowed, including Last throwing when
                    // no view mode matches, so opening the explorer can never fail the caller.
                    try
                    {
                        if (globalsMode)
                        {
                            // Picks the last view mode whose view is a global view. The state
                            // change to Hidden is sent before SelectionFQN is assigned.
                            ctr.SelectedViewMode = ctr.ViewModes.Last(m => m.View is ICodeExplorerGlobalView);
                            if (ctr.ActiveView is ICodeExplorerGlobalView view)
                            {
                                (view as CodeExplorerViewWrapper)?.OnStateChanged(CodeExplorerState.Hidden);
                                if (selectionFQN != null)
                                    view.SelectionFQN = selectionFQN;
                            }
                        }
                        else
                            ctr.SelectedViewMode = ctr.ViewModes.Last(m => m.View is ICodeExplorerOutlineView);
                    }
                    catch
                    {
                    }
                }
            }

            public void ShowRefactorScriptWindow(PendingRefactorWrapper context) => 
                RefactorScriptWindow.Run(_Service.InnerService, context);

            /// <summary>
            /// Chooses an engine in three tiers. The first project that lists the file as a source
            /// wins at once. Otherwise the last project whose HasProject accepts the path is used.
            /// Failing both, the first ProjectCodeSense seen is used. For example, with projects A,
            /// B and C where only B and C accept the path and none lists it as a source, C is
            /// returned.
            /// </summary>
            public CodeSenseEngine GetProjectContainingFile(string file)
            {
                ProjectCodeSense firstProj = null;
                ProjectCodeSense projWithPathInIncludes = null;

                foreach (var proj in _Service.ProjectManager.GetProjects())
                {
                    if (proj.Engine is ProjectCodeSense cpw)
                    {
                        // Remembered as the final fallback for headers that no project claims.
                        if (firstProj == null) firstProj = cpw;

                        if (proj.ContainsSourceFile(file))
                            return cpw?.Engine;
                        else if (cpw.HasProject(file))
                            projWithPathInIncludes = cpw;
                    }
                }

                // Null only when the manager has no ProjectCodeSense engines at all.
                return (projWithPathInIncludes ?? firstProj)?.Engine;
            }

            public IFileExtensionSource[] ActiveSourceEditors => _Service.ServiceWrapper.SourceFiles;

            public string ProductName => "VisualGDB";

            public void SynchronizeSettingsWithIDE()
            {
                _Service.SynchronizeSettingsWithVSSettings();
            }

            public IEnumerable<ICodeSnippet> GetCodeSnippetList() => _Service.GetVsExpansionList();

            public EntityReferences ShowEntitySelectionPopup(Location point, EntityReferences[] entities)
            {
                // Each reference is wrapped so the popup can show its icon and FQN. Anything other
                // than an EntityWrapper coming back, such as a dismissed popup, means no choice
                // was made.
                if (_Service.ServiceWrapper.SelectItem(point, entities.ArraySelect(r => new EntityWrapper(r, _Service.ServiceWrapper.ImageList)))
                    is EntityWrapper ew)
                    return ew.Refs;
                // Cancellation is reported as an exception, so callers do not have to test for a
                // null result.
                throw new OperationCanceledException();
            }

            public void SetStatusBarText(string text)
            {
                _Service.GetService<SVsStatusbar, IVsStatusbar>().SetText(text);
            }

            public void InvalidateLanguageServiceStateForProject(string fullPath)
            {
                _Service.InvalidateProjectConfiguration(fullPath);
            }

            public bool ShouldHideHeaderFromIncludeTree(string fullPath)
            {
                // Only a header whose name ends in gcc_compat.h, compared case-insensitively, can
                // be hidden, and only when it lies at or under the generated copy's path. A
                // same-named header elsewhere, for example in a user's own project, stays visible.
                if (!fullPath.EndsWith("gcc_compat.h", StringComparison.InvariantCultureIgnoreCase))
                    return false;
                if (FileSystemHelper.IsSamePathOrAbove(fullPath, BackgroundWork.GetGeneratedFilePath("gcc_compat.h")))
                    return true;
                return false;
            }

            public ITopSourceBar CreateTopSourceBar(ITopSourceBarModel model) => TopSourceBarFactory.CreateTopSourceBar(model);
            public IClangCodeSenseCompatibleProject[] GetAllActiveAdvancedProjects() => _Service.ProjectManager.GetClangProjects();
        }

        /// <summary>
        /// Bridges the editor's line tokenizer interface to WatchTokenizer. The ref state value
        /// carries lexer state from one line to the next, so callers must feed lines in order and
        /// pass back the state they received.
        /// </summary>
        public class TokenizerAdapter : MarkupTokenizerBase, ITokenizer
        {
            WatchTokenizer _Tokenizer;

            public TokenizerAdapter(WatchTokenizer cppTokenizerWrapper)
            {
                _Tokenizer = cppTokenizerWrapper;
            }

            public IEnumerable<LexerToken> TokenizeLine(ILineContext textBuffer, string line, ref int state, ISourceFile sourceFile)
            {
                // The plain entry point has no line number, so it passes -1, and it always
                // tokenizes in editor mode rather than watch-window mode.
                return TokenizeLineEx(textBuffer, -1, line, ref state, sourceFile, false);
            }

            public IEnumerable<LexerToken> TokenizeLineEx(ILineContext textBuffer, int lineNumber, string lineText, ref int state, ISourceFile sourceFile, bool isWatchWindow)
            {
                // The flag decides how the line is read: watch-window text is tokenized as an
                // expression, while editor text uses the comment-until-brace block-end format. The
                // source file's Context is used only when the file is a CppSourceEditor, and is
                // null otherwise.
                var rq = new TokenizationRequestWithDynamicName(textBuffer, lineText, lineNumber, (sourceFile as CppSourceEditor)?.Context, null, isWatchWindow ? WatchFormat.ReportInExpressionMode : WatchFormat.ReportCommentUntilRbraceAsBlockend);
                return _Tokenizer.TokenizeLine(rq, ref state, null);
            }

            /// <summary>
            /// Overrides FilePath so the document path is rebuilt from the text buffer on every
            /// access, instead of being fixed when the request is created.
            /// </summary>
            private class TokenizationRequestWithDynamicName : WatchLineRequest
            {
                private readonly ILineContext _TextBuffer;

                public TokenizationRequestWithDynamicName(ILineContext textBuffer, string lineText, int lineNumber, ConfigurationEntry sourceObject, WatchOptions lastParseResult, WatchFormat flags)
                    : base(lineText, lineNumber, sourceObject, lastParseResult, flags)
                {
                    _TextBuffer = textBuffer;
                }

                public override DocumentPath FilePath => new DocumentPath(_TextBuffer.GetText(), null);
            }
        }

        /// <summary>
        /// Maps symbols to online documentation links using a symbol catalog. The catalog is
        /// downloaded in the background, stored as a compressed cache file and reloaded into
        /// _Catalog. Lookups never wait for the download; they simply miss until a catalog has been
        /// loaded.
        /// </summary>
        public class DocumentationLocator : ISymbolDocumentationLocator
        {
            string _URL, _CompressedCatalogFileName;
            DateTime _LastCheckTime, _LoadedCatalogTimestamp;
            DocumentedSymbolCatalog _Catalog;
            Thread _UpdateThread;
            /// <summary>
            /// Appended to the cache file name for the downloaded file. It is stripped again when
            /// the catalog is loaded.
            /// </summary>
            const string GZipExtension = ".gz";

            public DocumentationLocator(string url, string cacheFileName)
            {
                _URL = url;
                _CompressedCatalogFileName = cacheFileName + GZipExtension;
            }

            public DocumentationSummary LookupDocumentationURL(CodeSenseEngine project, ISourcePathOrigin fqn, AfterFroggitTokenType tokenType)
            {
                var typeSummary = project?.GetTypeSummary();
                // Returns an empty summary when there is no symbol, or when the project has no
                // type summary or no primary target, because catalog sets are matched against that
                // summary.
                if (fqn == null || typeSummary == null || typeSummary.PrimaryTargetID == null)
                    return default;

                // _LastCheckTime starts at DateTime.MinValue, so the first lookup always starts an
                // update. After that, a new update is considered at most about once an hour.
                if ((DateTime.Now - _LastCheckTime).TotalHours > 1)
                    lock (this)
                    {
                        // The lock and the IsAlive check ensure that at most one update thread
                        // runs at a time, even when many lookups cross the hour mark together.
                        if (_UpdateThread?.IsAlive != true)
                        {
                            _UpdateThread = new Thread(UpdateThreadBody);
                            _UpdateThread.Start();
                        }
                    }

                // The field is read once into a local, so a concurrent swap by the update thread
                // cannot change the catalog partway through a lookup. On the very first lookup
                // this is still null, so it returns default.
                var catalog = _Catalog;
                if (catalog == null)
                    return default;

                // The catalog sets matching a project are computed once and then stored on the
                // project, so later lookups for the same project skip GetMatchingSets.
                var mappings = project.GetCachedDocumentationSetMappings() as DocumentedSymbolCatalog.DocumentedSymbolSet[];
                if (mappings == null)
                    project.SetCachedDocumentationSetMappings(mappings = catalog.GetMatchingSets(typeSummary));

                // The key combines the fully qualified name with the token type as an int, so the
                // same name with a different token type can map to a different page or to none.
                var key = new DocumentedSymbolCatalog.SymbolKey(fqn.Format(NameFormat.FullyQualified), (int)tokenType);
                string url = null;
                foreach (var set in mappings)
                    if (set.TryGetValue(key, out var suffix))
                    {
                        // The first set containing the key wins. The URL is made of three parts:
                        // the catalog's base, the set's base and the symbol's suffix, joined in
                        // that order with no separators added.
                        url = catalog.BaseURL + set.BaseURL + suffix;
                        break;
                    }

                if (url == null)
                    return default;

                return new DocumentationSummary { URL = url, ShortLabel = catalog.ShortLabel, LongLabel = catalog.LongLabel };
            }

            void UpdateThreadBody()
            {
                try
                {
                    _LastCheckTime = DateTime.Now;
                    // A missing cache file is treated as infinitely old, which forces a download
                    // attempt.
                    var dtStored = File.Exists(_CompressedCatalogFileName) ? File.GetLastWriteTime(_CompressedCatalogFileName) : DateTime.MinValue;

                    // A new download is attempted only when the cached file is more than seven
                    // days old.
                    if ((DateTime.Now - dtStored).TotalDays > 7)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(_CompressedCatalogFileName));
                        try
                        {
                            var wc = BackgroundWork.CreateDefaultWebClient();
                            // If-Modified-Since is sent only when a non-empty cached copy exists,
                            // so an empty or missing file always triggers a full download.
                            if (dtStored != DateTime.MinValue && new FileInfo(_CompressedCatalogFileName).Length > 0)
                                wc.SetAndCommitIfModifiedSince(dtStored);

                            // A network failure, or a not-modified reply (which WebClient reports
                            // as a WebException), skips the write and leaves the previous file
                            // untouched.
                            var data = wc.DownloadData(_URL);
                            File.WriteAllBytes(_CompressedCatalogFileName, data);
                        }
                        catch (WebException)
                        {
                        }

                        // The timestamp is read again so that a file just written is seen as newer
                        // by the load check below.
                        dtStored = File.GetLastWriteTime(_CompressedCatalogFileName);
                    }

                    // A reload happens only when the stored file is newer than the catalog already
                    // loaded.
                    if (dtStored != default && dtStored > _LoadedCatalogTimestamp)
                    {
                        try
                        {
                            // The catalog is loaded from the cache path with the compressed-file
                            // suffix removed.
                            _Catalog = DataTools.LoadObjectFromFile<DocumentedSymbolCatalog>(_CompressedCatalogFileName.Substring(0, _CompressedCatalogFileName.Length - GZipExtension.Length));
                        }
                        catch
                        {
                            // A catalog that fails to load disables lookups until a later update
                            // succeeds, rather than keeping stale data.
                            _Catalog = null;
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The three index properties are positions in the image list created below, so their order
        /// must match the order in which the images are added.
        /// </summary>
        private class ErrorImageProvider : IImageListProvider
        {
            public int ErrorImageIndex => 0;
            public int WarningImageIndex => 1;
            public int NoteImageIndex => 2;

            public System.Windows.Forms.ImageList CreateImageList() => new System.Windows.Forms.ImageList()
            {
                ImageSize = new System.Drawing.Size(16, 16),
                Images =
                {
                    CyraTec.Resources.doc_err,
                    CyraTec.Resources.doc_warn,
                    CyraTec.Resources.doc_info
                }
            };
        }

        /// <summary>
        /// These names identify the reference-highlight color items registered in the constructor,
        /// and are public so other code can look those items up by name.
        /// </summary>
        public const string NormalReferenceColorableItem = "DravidorCppNormalRef";
        public const string WriteReferenceColorableItem = "DravidorCppWriteRef";
        public const string MacroReferenceColorableItem = "DravidorCppMacroRef";
        /// <summary>
        /// Indexed by ColorableItemKind value minus one. Sized to 31 in the constructor, which
        /// makes 31 registrations.
        /// </summary>
        readonly ColorableItem[] _ColorableItems;
        /// <summary>
        /// Captured in the constructor. GetVsExpansionList compares against it to decide whether it
        /// can talk to the expansion manager directly.
        /// </summary>
        readonly Thread _UIThread;
        internal readonly ClangProjectManager ProjectManager;
        internal readonly ClipboardHistoryMenu ClipboardRing;
        /// <summary>
        /// Captured from the constructing thread. When that thread has no synchronization context
        /// this stays null, and BeginInvoke and Invoke then do nothing.
        /// </summary>
        readonly SynchronizationContext _SyncContext;
        public readonly EnvDTE.DTE DTE;
        public readonly ICppLanguageServiceHost Host;
        public readonly FileSystemHelper InnerService;

        internal Logging LogManager => InnerService.LogManager;
        internal readonly IImageListProvider ErrorImageListProvider;
        public CppLanguageServiceSettings Settings => InnerService.UserSettings;
        public readonly Guid ExtensionCommandGuid;
        /// <summary>
        /// Replaced at the end of every construction, so with several instances it refers to the
        /// last one built.
        /// </summary>
        public static CppLanguageServiceObject ActiveService;
        private EnvDTE.DebuggerEvents _DebuggerEventsInstance;
        public readonly int VSVersion;
        /// <summary>
        /// When set, CanHandleCppFile rejects every file before consulting any project.
        /// </summary>
        public static bool DisabledGlobally;

        /// <summary>
        /// Used by ShowWelcomeMessageIfEnabled to test whether a particular module is loaded in the
        /// process. A zero handle means it is not.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr GetModuleHandle(string lpModuleName);
        public const string CppLanguageDisplayName = "C/C++ (gdb)";

        /// <summary>
        /// The slot is the enum value minus one, so a ColorableItemKind value of 1 lands at index
        /// 0. A kind whose value is 0 would index out of range.
        /// </summary>
        void RegisterColor(ColorableItemKind color, string name, ColorStyle foreground, ColorStyle background)
        {
            _ColorableItems[(int)color - 1] = new ColorableItem(name, name, foreground, background, System.Drawing.Color.Empty, System.Drawing.Color.Empty, FontFlags.None, null, null, null);
        }

        /// <summary>
        /// Unlike the plain overloads, this passes the item's own name as both the source color
        /// argument and the last ColorableItem argument, and forwards backupColor. Most C++
        /// semantic token items are registered through it.
        /// </summary>
        void RegisterMergingCppColor(ColorableItemKind color, string name, string displayName,  ColorStyle foreground = ColorStyle.Unknown, ColorStyle background = ColorStyle.Identifier,string backupColor=null)
        {
            _ColorableItems[(int)color - 1] = new ColorableItem(name, displayName, foreground, background, System.Drawing.Color.Empty, System.Drawing.Color.Empty, FontFlags.None, name, backupColor, name);
        }

        /// <summary>
        /// The full colors default to Color.Empty, so only the reference-highlight items below pass
        /// explicit RGB backgrounds.
        /// </summary>
        void RegisterColor(ColorableItemKind color, string name, string displayName, 
            ColorStyle foreground = ColorStyle.Unknown, 
            ColorStyle background = ColorStyle.Identifier, 
            string sourceVsColor = null,
            System.Drawing.Color fullForeColor = default,
            System.Drawing.Color fullBackColor = default)
        {
            _ColorableItems[(int)color - 1] = new ColorableItem(name, displayName, foreground, background, fullForeColor, fullBackColor, FontFlags.None, sourceVsColor, null, null);
        }

        /// <summary>
        /// CreateSubKey opens the key, creating it if it does not exist. Each caller disposes the
        /// returned key.
        /// </summary>
        RegistryKey GetUserSettingsKey() => Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Dravidor\VisualGDB\Settings\CppEngine");
        
        internal bool ShowWelcomeMessage
        {
            get
            {
                // Only a stored integer 0 turns the message off. A missing value, any other number
                // or a non-integer value leaves it on.
                using (var key = GetUserSettingsKey())
                    if (key?.GetValue("ShowWelcomeMessage") is int v && v == 0)
                        return false;

                return true;
            }
            set
            {
                using (var key = GetUserSettingsKey())
                    key.SetValue("ShowWelcomeMessage", value ? 1:0);
            }
        }

        public void ShowWelcomeMessageIfEnabled(ref bool engineEnabled, string productName)
        {
            // The warning defaults to shown. A stored integer turns it off only when it is 0.
            bool showVaxMessage = true;
            using var userKey = GetUserSettingsKey();
            if (userKey != null)
            {
                if (userKey.GetValue("ShowVAXWarning") is int v)
                    showVaxMessage = v != 0;
            }

            // The settings window receives engineEnabled by reference and may change it before the
            // module check below runs.
            if (ShowWelcomeMessage)
            {
                GlobalIntelliSenseSettingsWindow.Run(new GlobalIntelliSenseSettingsModel(this), ref engineEnabled);
            }

            if (showVaxMessage)
            {
                // The engine choice dialog appears only when the module is loaded in this process,
                // and only until it has been shown once.
                if (GetModuleHandle("va_x.dll") != IntPtr.Zero)
                {
                    using (var messageWindow = new EngineSelectionDialog(productName) { ClangSelected = engineEnabled })
                    {
                        ((IDialog)messageWindow).ShowModal();
                        // The dialog starts from the current choice and overwrites engineEnabled
                        // with what the user picked.
                        engineEnabled = messageWindow.ClangSelected;

                        // Writing 0 records that the dialog was shown, so it is suppressed on
                        // later starts.
                        if (userKey != null)
                            userKey.SetValue("ShowVAXWarning", 0);
                    }
                }
            }
        }

        /// <summary>
        /// Keeps only the part before the first dot. For example, "16.0" gives 16, "17" gives 17,
        /// and null, empty or non-numeric text such as "abc" gives 0 because TryParse leaves vs at
        /// 0 on failure.
        /// </summary>
        public static int ParseVSVersionToInt(string version)
        {
            int vs = 0;
            if (string.IsNullOrEmpty(version))
                return vs;

            int sep = version.IndexOf('.');
            if (sep >= 0)
                version = version.Substring(0, sep);

            int.TryParse(version, out vs);
            return vs;
        }

        /// <summary>
        /// The order of steps matters. Host is set first because InnerHost reads it. InnerService
        /// is built before anything that uses LogManager or Settings. ProjectManager is created
        /// last, after the colors exist, and ActiveService is published only once everything else
        /// is ready.
        /// </summary>
        public CppLanguageServiceObject(ICppLanguageServiceHost host, bool outOfProcMode, Guid extensionCommandGuid, StreamWriter globalLog, ProductFeatures features)
        {
            Host = host;
            CustomSuggestionPresenterFactory = new SuggestionPresenterFactory(this);
            if (globalLog != null)
                lock (globalLog)
                    globalLog.WriteLine("Initializing CppEngine...");
            // Taken as the UI thread, so the service is expected to be constructed on the IDE's
            // main thread.
            _UIThread = Thread.CurrentThread;

            // Out-of-process mode runs the core on a worker thread, while in-process mode keeps it
            // on the main thread.
            InnerService = new FileSystemHelper(new InnerHost(this, features), outOfProcMode ? FileSystemHelper.OperationMode.WorkerThread : FileSystemHelper.OperationMode.MainThread, globalLog, BackgroundWork.Default);
            DebugLogger = InnerService.LogManager.GetLogger(Logging.Component.LanguageService_CodeCompletion);
            // The documentation locator is added only if online links are enabled when the service
            // starts. Turning the setting on later has no effect until the next start.
            if(InnerService.UserSettings.CodeJumps.ShowOnlineDocumentationLinks)
                InnerService.AddDocumentationLocator(new DocumentationLocator("https://docs.example/hwsupport/symdoc?ver=6.0.108.1", Path.Combine(BackgroundWork.GetApplicationDataFolder(), "DocumentedSymbols.xml")));
            // Registers a customization callback with the core.
            // ProjectService_ConfigureCrashDumpReporting then runs with the factory that the core
            // supplies.
            InnerService.AddIndexHouseCustomization(ProjectService_ConfigureCrashDumpReporting);
            ClipboardRing = new ClipboardHistoryMenu(this);
            Status = new ObservableEngineStatus(this);
            DTE = host.DTE;
            // Parses the IDE's major version the same way ParseVSVersionToInt does. For example,
            // "17.0" gives 17. If parsing fails, VSVersion stays 0, which selects all the pre-14
            // branches.
            string vs = DTE.Version;
            int sep = vs.IndexOf('.');
            if (sep != -1)
                vs = vs.Substring(0, sep);
            int.TryParse(vs, out VSVersion);

            try
            {
                // Settings are bound to a per-user registry key. Version 14 and later then read
                // the C/C++ language properties from the private-settings location, while older
                // versions read the classic language-services key.
                var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Dravidor\VisualGDB\Settings\CppEngine");
                RegistrySettingsBinder.Attach(Settings, key, typeof(StatementFormattingSettings).Assembly);
                if(VSVersion>=14)
                    Settings.AttachToVsProperties(new VSLanguageProperties(DTE.RegistryRoot + @"\ApplicationPrivateSettings\LanguageService\C/C++\Roaming", Settings, true));
                else
                    Settings.AttachToVsProperties(new VSLanguageProperties(DTE.RegistryRoot + @"\Languages\Language Services\C/C++", Settings, false));
            }
            catch(Exception ex)
            {
                // A failure while loading settings is logged and construction continues, leaving
                // the settings unbound to the registry.
                LogManager.GetLogger(Logging.Component.LanguageService_CodeCompletion).Assert(ex, "while trying to load settings");
            }

            ExtensionCommandGuid = extensionCommandGuid;
            Parser = new ParseRequestDispatcher(new IncludeResolver(InnerService));
            _DebuggerEventsInstance = DTE.Events.DebuggerEvents;
            // Read on the constructing thread. BeginInvoke and Invoke later marshal work back to
            // this context.
            _SyncContext = SynchronizationContext.Current;
            ErrorImageListProvider = new ErrorImageProvider();
            Commenter = new CommentSettings()
            {
                BlockEnd = "*/",
                UsesBlockComments = true,
                BlockStart = "/*",
                LineComment = "//"
            };
            // The 31 registrations below each fill the slot of their own kind.
            _ColorableItems = new ColorableItem[31];
            RegisterColor(ColorableItemKind.Identifier, "Identifier", ColorStyle.Tilde, ColorStyle.Identifier);
            RegisterColor(ColorableItemKind.Keyword, "Keyword", ColorStyle.Preprocessor, ColorStyle.Identifier);
            RegisterColor(ColorableItemKind.PreprocessorKeyword, "Preprocessor Keyword", ColorStyle.Preprocessor, ColorStyle.Identifier);
            RegisterColor(ColorableItemKind.XmlDocComment, "XML Doc Comment", ColorStyle.Operator, ColorStyle.Identifier);
            RegisterColor(ColorableItemKind.Number, "Number", ColorStyle.Tilde, ColorStyle.Identifier);
            RegisterColor(ColorableItemKind.Comment, "Comment", ColorStyle.Operator, ColorStyle.Identifier);
            RegisterColor(ColorableItemKind.String, "String", ColorStyle.Character, ColorStyle.Identifier);
            RegisterColor(ColorableItemKind.Operator, "Operator", ColorStyle.Tilde, ColorStyle.Identifier);
            RegisterColor(ColorableItemKind.ExcludedCode, "Excluded Code", ColorStyle.CloseBrace, ColorStyle.Identifier);
            RegisterMergingCppColor(ColorableItemKind.CppClassTemplateSemanticTokenFormat, "CppClassTemplateSemanticTokenFormat", "C++ Class Templates", ColorStyle.CloseParen, ColorStyle.Identifier);
            RegisterMergingCppColor(ColorableItemKind.CppEnumSemanticTokenFormat, "CppEnumSemanticTokenFormat", "C++ Enumerators");
            RegisterMergingCppColor(ColorableItemKind.CppMemberFieldSemanticTokenFormat, "CppMemberFieldSemanticTokenFormat", "C++ Fields");
            RegisterMergingCppColor(ColorableItemKind.CppFunctionTemplateSemanticTokenFormat, "CppFunctionTemplateSemanticTokenFormat", "C++ Function Templates", ColorStyle.Character);
            RegisterMergingCppColor(ColorableItemKind.CppFunctionSemanticTokenFormat, "CppFunctionSemanticTokenFormat", "C++ Functions", ColorStyle.Character);
            RegisterMergingCppColor(ColorableItemKind.CppLabelSemanticTokenFormat, "CppLabelSemanticTokenFormat", "C++ Labels");
            RegisterMergingCppColor(ColorableItemKind.CppLocalVariableSemanticTokenFormat, "CppLocalVariableSemanticTokenFormat", "C++ Local Variables");
            RegisterMergingCppColor(ColorableItemKind.CppMacroSemanticTokenFormat, "CppMacroSemanticTokenFormat", "C++ Macros", ColorStyle.OpenParen);
            RegisterMergingCppColor(ColorableItemKind.CppMemberFunctionSemanticTokenFormat, "CppMemberFunctionSemanticTokenFormat", "C++ Member Functions", ColorStyle.Character);
            RegisterMergingCppColor(ColorableItemKind.CppMemberOperatorSemanticTokenFormat, "CppMemberOperatorSemanticTokenFormat", "C++ Member Operator Functions", ColorStyle.CloseParen, ColorStyle.Identifier, "CppTypeSemanticTokenFormat");
            RegisterMergingCppColor(ColorableItemKind.CppNamespaceSemanticTokenFormat, "CppNamespaceSemanticTokenFormat", "C++ Namespaces");
            RegisterMergingCppColor(ColorableItemKind.CppParameterSemanticTokenFormat, "CppParameterSemanticTokenFormat", "C++ Parameters", ColorStyle.CloseBrace);
            RegisterMergingCppColor(ColorableItemKind.CppStaticMemberFieldSemanticTokenFormat, "CppStaticMemberFieldSemanticTokenFormat", "C++ Static Fields");
            RegisterMergingCppColor(ColorableItemKind.CppStaticMemberFunctionSemanticTokenFormat, "CppStaticMemberFunctionSemanticTokenFormat", "C++ Static Member Functions", ColorStyle.Character);
            RegisterMergingCppColor(ColorableItemKind.CppTypeSemanticTokenFormat, "CppTypeSemanticTokenFormat", "C++ User Types", ColorStyle.CloseParen, ColorStyle.Identifier);
            RegisterMergingCppColor(ColorableItemKind.CppGlobalVariableSemanticTokenFormat, "CppGlobalVariableSemanticTokenFormat", "C++ Variables");
            // These three items pass an existing semantic token item as their source color, so
            // they follow the function or parameter colors.
            RegisterColor(ColorableItemKind.Struct, "DravidorCppStructors", "C++ Constructors and Destructors", ColorStyle.Character, ColorStyle.Identifier, "CppFunctionSemanticTokenFormat");
            RegisterColor(ColorableItemKind.CppTypenameParameter, "DravidorCppTypeParams", "C++ Template Type Parameters", ColorStyle.CloseParen, ColorStyle.Identifier, "CppParameterSemanticTokenFormat");
            RegisterColor(ColorableItemKind.CppNonTypeParameter, "DravidorCppNonTypeParams", "C++ Template Non-Type Parameters", ColorStyle.CloseBrace, ColorStyle.Identifier, "CppParameterSemanticTokenFormat");
            // Reference highlighting uses fixed full background colors: one for normal references,
            // one for writes and one for macro references.
            RegisterColor(ColorableItemKind.NormalReference, NormalReferenceColorableItem, "Code reference", ColorStyle.Tilde, ColorStyle.Comment, fullBackColor: System.Drawing.Color.FromArgb(253, 251, 172));
            RegisterColor(ColorableItemKind.WriteReference, WriteReferenceColorableItem, "Code reference (write)", ColorStyle.Tilde, ColorStyle.Whitespace, fullBackColor: System.Drawing.Color.FromArgb(253, 174, 172));
            RegisterColor(ColorableItemKind.MacroReference, MacroReferenceColorableItem, "Code reference (C/C++ macro)", ColorStyle.Tilde, ColorStyle.CloseBrace, fullBackColor: System.Drawing.Color.FromArgb(212, 212, 212));

            // This object is passed twice, once as the language service and once as the engine
            // factory, so the manager's CreateCodeSense calls come back to this class.
            ProjectManager = new ClangProjectManager(this, DTE, host.ArgExtractor, this);
            // Closing a solution releases the Code Explorer held by the core.
            ProjectManager.SolutionClosed += ProjectManager_SolutionClosed;
            ActiveService = this;
        }

        /// <summary>
        /// Crash dumps are configured only when the user allows uploading them. The dump folder is
        /// created if missing, and the reporter executable is looked up next to this assembly.
        /// </summary>
        void ProjectService_ConfigureCrashDumpReporting(IndexHouseFactory factory)
        {
            if (Settings.Other.SuggestUploadingCrashDumps)
            {
                string dumpDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\VisualGDB\CppEngineDumps";
                Directory.CreateDirectory(dumpDir);
                var reporterPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "EngineCrashReporter.exe");
                factory.UseMiniDumps(dumpDir + @"\minidump.dmp", reporterPath);
            }
        }

        /// <summary>
        /// Negative line or column values are clamped to 0, so the defaults of -1 open the file at
        /// its start.
        /// </summary>
        public void GoTo(string includedFile, int line = -1, int col = -1)
        {
            line = Math.Max(line, 0);
            col = Math.Max(col, 0);
            ServiceWrapper.OpenSourceFileEditor(includedFile, TextSpan2.Create(line, col, col), true, false);
        }

        public List<CommentEdit> FormatSourceFileUsingCustomStyle(TextBuffer editor, string filePath, string styleContents)
        {
            PendingWork.Note("Translate char to byte offsets in DoComputeFormattingChangesUsingClang");
            // The style is parsed from the given text rather than from a file, then passed to the
            // Clang-based formatter for this buffer.
            return BackendOwner.ComputeFormattingChangesUsingClang(InnerService.LoadFormatStyleFromString(styleContents), filePath, editor, default, false);
        }

        public readonly ObservableEngineStatus Status;
        /// <summary>
        /// Subscriptions are stored in the core rather than in this object, so handlers are added
        /// to and removed from InnerService directly.
        /// </summary>
        public event Action<EngineStatus.GlobalStatus> GFTStatusChanged
        {
            add
            {
                InnerService.AddGFTStatusChangedHandler(value);
            }
            remove
            {
                InnerService.RemoveGFTStatusChangedHandler(value);
            }
        }

        public void AssertMainThread()
        {
        }

        internal CodeExplorerController CodeExplorerController => InnerService.GetCodeExplorerController();

        /// <summary>
        /// Releases the core's Code Explorer when the project manager reports that the solution has
        /// closed.
        /// </summary>
        void ProjectManager_SolutionClosed(object sender, EventArgs e) => InnerService.ReleaseCodeExplorer();
        /// <summary>
        /// The IDE language settings are always synchronized. The host's clang-format synchronizer
        /// also runs, but only when the formatting engine is set to synchronize with the IDE.
        /// </summary>
        public void SynchronizeSettingsWithVSSettings()
        {
            Settings.SynchronizeWithVsSettings();
            if (Settings.FormattingEngine.SynchronizeVSSettings)
            {
                var prefs = ServiceWrapper.Preferences;
                Host.ClangFormatSettingsSynchronizer.SynchronizeSettings(prefs, Settings);
            }
        }
        public bool IsSupportedFileExtension(string extensionWithDot) => InnerService.IsSupportedFileExtension(extensionWithDot);
        public bool IsSourceFileExtension(string extensionWithDot) => InnerService.IsSourceFileExtension(extensionWithDot);
        public IParser Parser { get; }
        public CommentSettings Commenter { get; }
        public ColorableItem[] ColorableItems => _ColorableItems;
        /// <summary>
        /// A new tokenizer and adapter are created on every call, so line state lives in the
        /// caller's state value and not in a shared object.
        /// </summary>
        public ITokenizer GetTokenizer() => new TokenizerAdapter(new WatchTokenizer(InnerService));
        public string Name => "C/C++ (VisualGDB)";
        /// <summary>
        /// Newline-separated pairs: a display name followed by its wildcard patterns.
        /// </summary>
        public string FormatFilterList => "C/C++ files\n*.c;*.cpp;*.cc;*.cxx\n";

        /// <summary>
        /// Resolves the engine for a file in order. An override naming a target object comes first,
        /// then the project that owns the file, then the first selected solution project, then the
        /// manager's active engine. Null means none of these yielded a ProjectCodeSense.
        /// </summary>
        CodeSenseEngine LookupProject(string fullPath, SourceFileConfigurationOverrides overrides)
        {
            // The override's target ID is matched against each eligible project's opaque object
            // ID. If no project matches, lookup falls through to the normal search.
            if(overrides?.TargetObjectID != null)
            {
                var proj = InnerService.GetEligibleProjects().FirstOrDefault(p=>p.GetOpaqueObjectID() == overrides.TargetObjectID);
                if (proj != null)
                    return proj;
            }

            ProjectCodeSense wrapper = ProjectManager.GetEngineForFile(fullPath, null, null) as ProjectCodeSense;
            if (wrapper == null)
            {
                try
                {
                    // Reading ActiveSolutionProjects can throw, for example with no solution open.
                    // That error is logged and lookup moves on to the active engine.
                    var startupProjects = (object[])DTE.ActiveSolutionProjects;
                    if (startupProjects != null && startupProjects.Length > 0 && startupProjects[0] is EnvDTE.Project prj)
                        wrapper = ProjectManager.GetEngineByPath(prj.FullName, true) as ProjectCodeSense;
                }
                catch (Exception ex)
                {
                    LogException(ex, "while trying to locate the active project");
                }

                if (wrapper == null)
                    wrapper = ProjectManager.GetActiveEngine() as ProjectCodeSense;
            }
            return wrapper?.Engine;
        }

        /// <summary>
        /// Builds the backend for an editor buffer, applying any per-file configuration overrides.
        /// Returns null for buffers without a full path and for files no project can handle, and
        /// logs the second case.
        /// </summary>
        BackendOwner DoCreateSource(IFileExtensionSource context)
        {
            if (context?.GetDocumentPath().FullPath == null)
                return null;
            var custom = InnerService.SourceFileConfigurationOverrides.Lookup(context.GetDocumentPath().FullPath);
            var wrapper = LookupProject(context.GetDocumentPath().FullPath, custom);
            if (wrapper == null)
            {
                LogManager.Log(Logging.EntryType.Error, Logging.Component.LanguageService, "Cannot find a project that can handle the source file (" + context.GetDocumentPath().ToString() + ")", DateTime.Now);
                return null;
            }
            // True only for IDE major version 14 and later, passed on to
            // CreateSourceFileForTokenization.
            bool IsReallyAnUpdatedFile = VSVersion >= 14;
            return wrapper.CreateSourceFileForTokenization(context, IsReallyAnUpdatedFile, custom);
        }

        /// <summary>
        /// Null means the language service does not attach to this buffer.
        /// </summary>
        public ISourceFile CreateSourceFileExtension(IFileExtensionSource context)
        {
            BackendOwner csf = DoCreateSource(context);
            if (csf == null)
                return null;
            return new CppSourceEditor(this, csf);
        }


        public IServiceWrapper ServiceWrapper { get; private set; }

        /// <summary>
        /// Claims a file when some project engine owns it or, failing that, when every open project
        /// uses Clang IntelliSense. The StringBuilder collects the manager's reasoning so it can be
        /// logged.
        /// </summary>
        public bool CanHandleCppFile(string fn)
        {
            if (DisabledGlobally)
                return false;

            StringBuilder sb = new StringBuilder();
            var wrapper = ProjectManager.GetEngineForFile(fn, null, sb);
            if (wrapper != null)
            {
                LogManager.Log(Logging.EntryType.Information, Logging.Component.LanguageService_Parser, $"{fn} belongs to a compatible project ({wrapper.ProjectPath} {sb}) and will be handled by our engine");
                return true;
            }

            if(ProjectManager.AllProjectsAreClang())
            { 
                LogManager.Log(Logging.EntryType.Information, Logging.Component.LanguageService_Parser, fn + " will be handled by Clang IntelliSense because all open projects have it enabled");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Shuts down the project manager before the core it calls into.
        /// </summary>
        public void Dispose()
        {
            ProjectManager.Dispose();
            InnerService.Dispose();
        }


        public void InvalidateProjectConfiguration(string fullProjectPath)
        {
            ProjectManager.InvalidateProject(fullProjectPath);
        }

        public void ReattachToProject(string projectPath)
        {
            try
            {
                // The project's hierarchy is resolved by its unique name through the solution
                // service before refreshing. Any failure, including a missing service, is logged
                // and the call returns normally.
                var sol = new ServiceProvider((IServiceProvider)DTE).GetService(typeof(SVsSolution)) as IVsSolution;
                if (ErrorHandler.Succeeded(sol.GetProjectOfUniqueName(projectPath, out var hier)))
                    ProjectManager.RefreshProject(hier);
            }
            catch (Exception ex)
            {
                LogManager.GetLogger(Logging.Component.LanguageService_CodeCompletion).Assert(ex, "while trying to re-attach to project");
            }
        }

        /// <summary>
        /// Set once the first UI-thread snippet load finishes and never reset afterwards. Later
        /// waits therefore return at once.
        /// </summary>
        private readonly ManualResetEvent _CachedExpansionListLoaded = new ManualResetEvent(false);

        public ActivityLog DebugLogger { get; }

        public void LogException(Exception ex, string info)
        {
            LogManager.Log(Logging.EntryType.Exception, Logging.Component.LanguageService_CodeCompletion, info, ex);
        }

        public bool SupportsExtendedCompletionInterfaces => true;

        /// <summary>
        /// The wrapper that the editor integration attaches. GetService, IsDebugging, the theme and
        /// the editor-opening members all depend on it.
        /// </summary>
        public void OnWrapperAttached(IServiceWrapper wrapper)
        {
            ServiceWrapper = wrapper;
        }

        public void OpenLocation(string fileName, int line, int col)
        {
            // If either line or column is -1, the file opens with an empty span and no position.
            ServiceWrapper.OpenSourceFileEditor(fileName, line == -1 || col == -1 ? TextSpan2.Empty : new TextSpan2(new SourceCoordinates(line,col), new SourceCoordinates(line,col)), true, false);
        }

        public bool ThemeWindow(IntPtr hwnd) => ServiceWrapper.IsWindowHandle(hwnd);

        public IEnumerable<IImageItem> ExtraImagesForImageList
        {
            get
            {
                // Yields one image provider per symbol kind, from CppFirstKind up to but not
                // including CppLastValidKind.
                for (var kind = CppSymbolKind.CppFirstKind; kind < CppSymbolKind.CppLastValidKind; kind++)
                    yield return new CodeImageProvider(kind);
            }
        }

        public bool SupportAutoBracesAroundSelection => Settings.TypingAssist.InsertBracesAroundSelection;
        public CppLanguageServiceSettings.SuggestionListGUIType EffectiveSuggestionListGUI
        {
            get
            {
                var gt = Settings.CodeCompletion.SuggestionListGUI;
                // The WPF popup is used only on IDE major version 16 or later. Older versions fall
                // back to the custom list.
                if (gt == CppLanguageServiceSettings.SuggestionListGUIType.WPFPopup && VSVersion < 16)
                    gt = CppLanguageServiceSettings.SuggestionListGUIType.Custom;
                return gt;
            }
        }
        public bool ShouldCancelParse(ParseReasonWrapper reason)
        {
            return false;
        }
        public IDisposable SuppressTopLevelBarChanges() => InnerService.SuppressResetHighlight();
        public bool ShowIntelliSenseErrors
        {
            set
            {
                ServiceWrapper.ApplyFlags(new GlobalIntelliSenseStatus
                {
                    CanEdit = value,
                    CanSave = value,
                    IsDirty = value
                });
            }
        }

        public IImageListProvider ImageListProvider => ErrorImageListProvider;

        /// <summary>
        /// Asks the attached wrapper for the service registered under _Service and casts the result
        /// to _Interface, so a mismatched pair throws InvalidCastException.
        /// </summary>
        public _Interface GetService<_Service, _Interface>() => (_Interface)ServiceWrapper.GetService(typeof(_Service));
        public void BeginInvoke(ThreadStart op)
        {
            // Post queues the work and returns at once, while Invoke below uses Send and blocks
            // until the work has run. With no captured context, both return without running the
            // work.
            if (_SyncContext != null)
                _SyncContext.Post((state) => op(), null);
        }
        public void Invoke(ThreadStart op)
        {
            if (_SyncContext != null)
                _SyncContext.Send((state) => op(), null);
        }

        public void EditGlobalSettings()
        {
            GlobalIntelliSenseSettingsWindow.Run(new GlobalIntelliSenseSettingsModel(this));
        }

        /// <summary>
        /// Returns the FQN of the first entity found at the position, or null when there is no
        /// file, no core for the file, no match, or an exception (which is logged).
        /// </summary>
        public string TryGetExpressionFQN(string fileName, int line, int col, string lineContents)
        {
            try
            {
                if (fileName == null)
                    return null;
                var src = InnerService.GetLanguageServiceCoreOfCLanguageServiceForFile(fileName);
                if (src == null)
                    return null;
                // Walks the column left while it points at an identifier character, stopping at
                // the first non-identifier or at column 0. For example, in "int foo;" a column of
                // 5 moves to 4 and stops at 3, the space.
                if (lineContents != null)
                    while (col < lineContents.Length && col>0 && CharClassifier.IsIdentifierCharacter(lineContents[col]))
                        col--;

                var refs = src.FindEntitiesByLocation(new  SourceCoordinates(line, col), CharClassifier.SymbolCategory.MatchTokenNameToFQN, null, true, 
                                                       LookupFlags.None,
                                                       SearchMode.Default, 
                                                       true, 
                                                       BackendOwner.ReferenceScope.EditingViaPreview);

                // When several entities match, only the first one's FQN is used.
                if (refs != null && refs.Length > 0)
                    return refs[0].Entity.GetFQN();
                return null;
            }
            catch (Exception ex)
            {
                LogManager.GetLogger(Logging.Component.LanguageService_Expressions).Assert(ex, "while trying to extract full expression name");
                return null;
            }
        }

        public bool IsDebugging => ServiceWrapper.IsDebugging;

        /// <summary>
        /// The setter saves settings immediately, so the change persists without a separate save.
        /// </summary>
        public bool SynchronizeClangFormatSettings
        {
            set
            {
                Settings.FormattingEngine.SynchronizeVSSettings = value;
                Settings.Save();
            }
            get
            {
                return Settings.FormattingEngine.SynchronizeVSSettings;
            }
        }

        /// <summary>
        /// Reads return a copy of three formatting options. Assigning a snapshot writes all three
        /// back and saves at once.
        /// </summary>
        public FormattingEngineSettingsSnapshot FormattingEngineSettings
        {
            get => new FormattingEngineSettingsSnapshot
            {
                CheckForClangFormatFiles = Settings.FormattingEngine.CheckForClangFormatFiles,
                DefaultFormattingEngine = Settings.FormattingEngine.DefaultFormattingEngine,
                SynchronizeVSSettings = Settings.FormattingEngine.SynchronizeVSSettings,
            };
            set
            {
                Settings.FormattingEngine.CheckForClangFormatFiles = value.CheckForClangFormatFiles;
                Settings.FormattingEngine.DefaultFormattingEngine = value.DefaultFormattingEngine;
                Settings.FormattingEngine.SynchronizeVSSettings = value.SynchronizeVSSettings;
                Settings.Save();
            }
        }

        public void ReportLogLine(bool isError, string line)
        {
            Status?.LogLineFromArbitraryThread(isError ? Logging.EntryType.Error : Logging.EntryType.Information, Logging.Component.CompleteProjectRefresh, line, DateTime.Now, null, null);
        }

        public void PerformDelayedInitialization() => ProjectManager.AttachExistingProjects();
        

        public ICodeMapBackend CodeMapBackend => new CodeMapProvider(this);

        public bool SupportsSecondaryParsingThread => true;
        /// <summary>
        /// As with the other persisted toggles, setting this saves immediately.
        /// </summary>
        public bool EnableHeaderDiscovery
        {
            set
            {
                Settings.Other.EnableHeaderDiscovery = value;
                Settings.Save();
            }
            get
            {
                return Settings.Other.EnableHeaderDiscovery;
            }
        }

        IObservableLanguageServiceStatus ICppLanguageService.ObservableStatus => Status;

        public ReparseSettings AdaptiveReparseSettings => new ReparseSettings
        {
            IsEnabled = Settings.AdaptiveReparse.Enabled,
            MaximumLength = Settings.AdaptiveReparse.MinDelayAfterTyping,
            MinimumLength = Settings.AdaptiveReparse.MinInterval,
            DelayMilliseconds = Settings.AdaptiveReparse.ParseTimeMultiplier,
            ChunkSize = Settings.AdaptiveReparse.ExtraDelay
        };

        object ICppLanguageService.CodeAnnotationManager => InnerService.CodeAnnotationManager;

        public int CodeJumpsRelationLimit => Settings.CodeJumps.RelationCountLimit;

        /// <summary>
        /// One shared image used by every snippet suggestion.
        /// </summary>
        private static CodeImageProvider SnippetImage = new CodeImageProvider(CppSymbolKind.Keyword_Snippets);

        /// <summary>
        /// A completion entry for an IDE code snippet, keyed by the snippet's shortcut. It also
        /// acts as the ICodeSnippet returned by GetVsExpansionList.
        /// </summary>
        public class SnippetSuggestion : CodeCompletionSuggestion, IKeySequenceHandler, ICodeSnippet
        {
            private readonly CppLanguageServiceObject _Service;

            public SnippetSuggestion(VsExpansion expansion, CppLanguageServiceObject service) : base(expansion.shortcut, SnippetImage)
            {
                _Service = service;
                this.Expansion = expansion;
            }

            public override FormattedStringTemplate BuildDescription(DescriptionRequest flags)
            {
                string descr;
                // When an extra Tab is required to insert snippets, the description tells the user
                // to press Tab twice.
                if(_Service.Settings.CodeCompletion.RequireExtraTabForSnippets)
                    descr = $"{Expansion.title}\r\n{Expansion.description}\r\nPress TAB twice to insert snippet";
                else
                    descr = $"{Expansion.title}\r\n{Expansion.description}\r\n";
                return FormattedText.FromString(descr);
            }
            public VsExpansion Expansion;
            public void Commit(CodeCompletionRequestContext cctx, TextSpan2 range)
            {
                // Nothing is inserted unless the snippet has a file path and the completion was
                // committed with Tab or Enter. Other commit characters leave the text as typed.
                if(Expansion.path != null)
                    if (cctx.Character == '\t' || cctx.Character == '\r')
                        cctx.InsertSnippetFromSuggestion(Expansion, range, _Service.Settings.CodeCompletion.RequireExtraTabForSnippets);
            }
        }

        /// <summary>
        /// Shows the service's own completion UI, in either WPF or WinForms. The editor uses it
        /// only when the effective list type is one of the custom kinds.
        /// </summary>
        private class SuggestionPresenterFactory : ISuggestionPresenterFactory
        {
            private CppLanguageServiceObject _Service;
            /// <summary>
            /// The C++ GUI style resources are loaded once per factory and reused by every popup it
            /// creates.
            /// </summary>
            private readonly ResourceDictionary _CppProjectGUIStyles = BackgroundWork.LoadCppResources();

            public SuggestionPresenterFactory(CppLanguageServiceObject service)
            {
                _Service = service;
            }

            /// <summary>
            /// The WPF popup type is not a custom kind, so that type leaves this factory disabled.
            /// </summary>
            public bool IsEnabled => _Service.EffectiveSuggestionListGUI == CppLanguageServiceSettings.SuggestionListGUIType.Custom ||
                                     _Service.EffectiveSuggestionListGUI == CppLanguageServiceSettings.SuggestionListGUIType.CustomWinForms;

            public void ShowCompletionPopupForSession(ICompletionSession session, IWinFormsPopupHost winformsHost, IWpfPopupHost wpfHost)
            {
                // WPF is preferred whenever a WPF host is available and the user has not forced
                // the WinForms list. Otherwise the WinForms form is shown, if a WinForms host
                // exists.
                if (wpfHost != null && _Service.EffectiveSuggestionListGUI != CppLanguageServiceSettings.SuggestionListGUIType.CustomWinForms)
                {
                    ((CodeCompletionSession)session).GetLogger().Log("Showing custom completion popup", LogLevel.Debug);
                    var popup = new SmartSuggestionListPopup(session, _Service.InnerService, _CppProjectGUIStyles)
                    {
                        MaxHeight = _Service.Settings.CodeCompletion.MaximumSuggestionPopupHeight
                    };
                    wpfHost.ShowPopup(popup.Controller);
                    return;
                }

                if (winformsHost != null)
                {
                    ((CodeCompletionSession)session).GetLogger().Log("Showing custom completion form", LogLevel.Debug);
                    _Service.InnerService.GetSuggestionFormController().Show(winformsHost, session);
                }
            }
        }


        /// <summary>
        /// Returns the snippets sorted by filter key. They are read from the IDE's expansion
        /// manager on the UI thread and cached in _CachedExpansionList until the snippet events
        /// clear it.
        /// </summary>
        internal IEnumerable<ICodeSnippet> GetVsExpansionList()
        {
            var result = new List<ICodeSnippet>();
            
            // A null cache means the list has not been loaded yet, or was cleared by a snippet
            // change event.
            if (_CachedExpansionList == null)
            {
                var logger = LogManager.GetLogger(Logging.Component.LanguageService_SmartTags);
                // Off the UI thread, the load is queued onto the UI thread and the caller waits at
                // most 500 ms. It then returns whatever is cached by then, or an empty list.
                if (Thread.CurrentThread.ManagedThreadId != _UIThread.ManagedThreadId)
                {
                    BeginInvoke(new ThreadStart(() => GetVsExpansionList()));
                    _CachedExpansionListLoaded.WaitOne(500);
                    return _CachedExpansionList ?? result;
                }
                using (logger.QuickPerfCounter("Retrieving snippet list"))
                {
                    try
                    {
                        // The expansion manager is fetched and subscribed to only once.
                        // Subscribing lets the snippet events below clear the cache when snippets
                        // change.
                        if (_ExpansionManager == null)
                        {
                            var txtManager = GetService<SVsTextManager, IVsTextManager2>();
                            if (txtManager == null)
                                return result;
                            txtManager.GetExpansionManager(out _ExpansionManager);
                            if (_ExpansionManager == null)
                                return new List<ICodeSnippet>();

                            // This object is registered as an IVsExpansionEvents sink through the
                            // manager's connection point, if the manager offers one.
                            if (_ExpansionManager is IConnectionPointContainer cpc)
                            {
                                var eventsGuid = typeof(IVsExpansionEvents).GUID;
                                cpc.FindConnectionPoint(ref eventsGuid, out var connectionPoint);
                                if (connectionPoint != null)
                                    connectionPoint.Advise(this, out var eventsCookie);
                            }
                        }

                        IVsExpansionEnumeration snippets = null;
                        // The first argument is the language GUID used to filter snippets. The
                        // remaining zeros and nulls request no further filtering.
                        _ExpansionManager.EnumerateExpansions(typeof(EmptyServiceMarker).GUID, 0, null, 0, 0, 0, out snippets);
                        if (snippets == null)
                            return result;

                        uint count = 0, fetched = 0;
                        VsExpansion expansion = new VsExpansion();
                        // A single unmanaged buffer the size of one VsExpansion is reused for
                        // every Next call. PtrToStructure copies each entry out before the next
                        // call overwrites it.
                        var expansionBuffer = new IntPtr[1];
                        expansionBuffer[0] = Marshal.AllocCoTaskMem(Marshal.SizeOf(expansion));
                        snippets.GetCount(out count);
                        for (uint i = 0; i < count; i++)
                        {
                            snippets.Next(1, expansionBuffer, out fetched);
                            if (fetched > 0)
                            {
                                expansion = (VsExpansion)Marshal.PtrToStructure(expansionBuffer[0], typeof(VsExpansion));
                                // Snippets without a shortcut are skipped, because the shortcut is
                                // the text the user types to pick them.
                                if (!string.IsNullOrEmpty(expansion.shortcut))
                                    result.Add(new SnippetSuggestion(expansion, this));
                            }
                        }
                        Marshal.FreeCoTaskMem(expansionBuffer[0]);
                        // Sorted ordinally by filter key, so the order is culture-independent and
                        // case-sensitive.
                        result.Sort((a, b) => StringComparer.Ordinal.Compare(a.GetFilterKey(), b.GetFilterKey()));
                        _CachedExpansionList = result;
                    }
                    catch (Exception ex)
                    {
                        logger.Assert(ex, "while trying to enumerate C++ code snippets");
                        return result;
                    }
                    finally
                    {
                        // The event is signalled on success, failure or early return, so an
                        // off-thread caller waiting on it is released.
                        _CachedExpansionListLoaded.Set();
                    }
                }
            }
            // Reached after an early return inside the load, such as a missing text manager. In
            // that case an empty array is returned and nothing is cached.
            if (_CachedExpansionList == null)
                return new ICodeSnippet[0];
            return _CachedExpansionList;
        }

        /// <summary>
        /// Written on the UI thread and read from other threads without locking. Setting it to null
        /// forces the next call to reload.
        /// </summary>
        List<ICodeSnippet> _CachedExpansionList;
        IVsExpansionManager _ExpansionManager;

        /// <summary>
        /// Both snippet events simply clear the cache and return 0, which is S_OK.
        /// </summary>
        public int OnAfterSnippetsKeyBindingChange(uint dwCmdGuid, uint dwCmdId, int fBound)
        {
            _CachedExpansionList = null;
            return 0;
        }
        public int OnAfterSnippetsUpdate()
        {
            _CachedExpansionList = null;
            return 0;
        }

        public string CodeDBSubfolderName => Settings.Indexing.Other.CodeDBFolderName;
        public string LastKnownActiveDocument => InnerService.GetCurrentFileParseContext()?.FileName;
        public ISuggestionPresenterFactory CustomSuggestionPresenterFactory { get; }

        /// <summary>
        /// Copies the saved completion preferences into the session. The commit handler copies the
        /// session's possibly changed toggles back and saves, so choices made in one session carry
        /// over to the next.
        /// </summary>
        public void BindSessionParametersToPersistentSettings(CodeCompletionSession session)
        {
            var settings = Settings;
            var prefs = new CodeCompletionController.Preferences(settings.CodeCompletion.Preferences.FilterByName, 
                                                                 settings.CodeCompletion.Preferences.HideInaccessibleEntries,
                                                                 settings.CodeCompletion.Preferences.PrioritizeNonInherited,
                                                                 settings.CodeCompletion.Preferences.PrioritizeTypeMatch, InnerService.GetColorTheme());

            session.Preferences = prefs;
            session.SetSuggestNamesWhileTyping(Settings.CodeCompletion.SuggestNamesWhileTyping);
            // The handler captures the settings object read at bind time and writes to that same
            // object when the session commits.
            session.AddCommittedHandler((s, e) =>
            {
                InnerService.SetColorHighlightMode(session.Preferences.Mode); 

                settings.CodeCompletion.Preferences.PrioritizeNonInherited = session.Preferences.PrioritizeNonInherited;
                settings.CodeCompletion.Preferences.PrioritizeTypeMatch = session.Preferences.PrioritizeTypeMatch;
                settings.CodeCompletion.Preferences.FilterByName = session.Preferences.FilterByName;
                settings.CodeCompletion.Preferences.HideInaccessibleEntries = session.Preferences.HideInaccessibleEntries;
                settings.CodeCompletion.SuggestNamesWhileTyping = session.GetSuggestNamesWhileTyping();
                settings.Save();
            });
        }

        public void SetCurrentlyDebuggedProject(string projectName) => ProjectManager.SetDebugSessionProject(projectName);

        /// <summary>
        /// Called by the project manager for each project, which is why the constructor passes this
        /// object as the factory.
        /// </summary>
        ICodeSenseSettingsStore CodeDbEngineFactory.CreateCodeSense(ProjectDescriptor project, LocalSourceFiles allSourceFiles, CodeSenseProfile profile) => new ProjectCodeSense(this, project, allSourceFiles, profile);
        public void ReparseActiveSourceFileAfterBuild()
        {
            // The update counter is reset before the reparse is requested. Both calls do nothing
            // when there is no current file.
            InnerService.GetCurrentLanguageServiceCore()?.ResetUpdateCounter();
            InnerService.GetCurrentFileParseContext()?.GetActiveContext()?.ReParse(BackendKind.Idle);
        }

        /// <summary>
        /// Throws when the project has no Clang engine, so callers get a message rather than an
        /// empty rule set.
        /// </summary>
        public object GetDefaultCodeAnalyzerSettingsForProject(string projectPath)
        {
            var wrapper = ProjectManager.GetEngineByPath(projectPath, true);
            if (wrapper == null)
                throw new Exception($"{projectPath} is not using Clang-based IntelliSense. Please enable the Clang IntelliSense in order to use static code analysis.");
            return InnerService.GetNormalizedLintingRules(wrapper.SourceFiles);
        }
        public KeyValuePair<string, string>[] GetBuiltinFormattingStyles() => InnerService.GetBuiltinFormattingStyles();
        public bool IsMainClangFormatSettingsFile(string path)
        {
            // Ambient file paths are never treated as the main settings file.
            if (FileSystemHelper.IsAmbientFilePath(path))
                return false;

            try
            {
                // Both paths are normalized before comparison. Any path error, such as an invalid
                // path, yields false instead of throwing.
                return Locations.ArePathsEqual(Path.GetFullPath(path), Path.GetFullPath(Host.ClangFormatSettingsSynchronizer.SettingsFile));
            }
            catch
            {
                return false;
            }
        }

        public void DisplayFlags(string[] flags) => BackgroundWork.ShowDialogInModalContext(new CFLAGSInspectionWindow(flags));
        /// <summary>
        /// Turns off the host's automatic Code Explorer display, which
        /// InnerHost.ShowCodeExplorerAutomatically also reads.
        /// </summary>
        public void DoNotShowCodeExplorerAtStartup() => Host.ShowCodeExplorerAutomatically = false;
        public string GetAnnotatedKeywords() => InnerService.GetCustomKeywordDictionary();
        public CFLAGSFilters GetCFLAGSFilters() => InnerService.GetCFLAGSFilters();
    }
}
