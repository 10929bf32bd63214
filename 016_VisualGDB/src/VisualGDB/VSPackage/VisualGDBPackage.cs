using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using VisualGDB.VSPackage.OptionsPages;
using Cpp = VisualGDB.VSPackage.OptionsPages.CppLanguageService;

namespace VisualGDB.VSPackage
{
    /// <summary>
    /// The package class that the IDE registers and loads, under the GUID that
    /// VisualGDBPackageCommon.ProvideActiveInstance asks the shell to load; all of its work is done
    /// by VisualGDBPackageCommon, whose constructor is protected for this class. The attributes
    /// register what that code offers: it loads in the background once a solution is open (its
    /// ProjectLoadMonitor then starts the add-in for a project of this product), its command table,
    /// the tool windows of AddIn.InitializeToolWindows, the option pages (the C/C++ ones under the
    /// C/C++ language in Text Editor, each in its CategoryName), the language services of
    /// PerformBackgroundInitialization, the editor factories and the project factory of
    /// RunSynchronousInitializationFromMainThread, and the property pages that the project factory's
    /// projects hand to the IDE by GUID. The C/C++ service binds no extension: its files reach it
    /// through the text manager hook (DoHookTextManager).
    /// </summary>
    // The debug engine and the port supplier of its launches, under the ids that the launches name
    // (AddIn.launchGDBPlatformsDebuggerHost: GDBDebugEngine.EngineGuid, GDBPortSupplier.Id); the
    // flags are what the engine's breakpoints, exception settings and attach handle.
    [ProvideObject(typeof(GDBDebugEngine))]
    [ProvideObject(typeof(GDBPortSupplier))]
    [ProvideDebugEngine(typeof(GDBDebugEngine), GDBDebugEngine.EngineIdText, GDBPortSupplier.IdText, AddressBP = 1, FunctionBP = 1, DataBP = 1, HitCountBP = 1, Exceptions = 1, Attach = 1)]
    [ProvidePortSupplier(typeof(GDBPortSupplier), null, GDBPortSupplier.IdText)]
    // The signals that the engine's exception events name (ExceptionEvent.SignalList, under the
    // engine's id), and the CMake debugger's language (CMakeDebugSession.Language3) for its frames.
    [ProvideDebugExceptionList(GDBDebugEngine.EngineIdText, "Signals", ExceptionEvent.SignalList)]
    [ProvideDebugLanguages(CyraTecImpl.CMake.CMakeLanguageService.ServiceName, GDBDebugEngine.EngineIdText, "0B2BFC6E-BEAA-47D9-9AF0-8207B55E6950", "CMake")]
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [Guid(ServiceGuids.ProjectGuidText)]
    [ProvideAutoLoad(UIContextGuids80.SolutionExists, PackageAutoLoadFlags.BackgroundLoad)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideToolWindow(typeof(ProgramConsoleToolWindow))]
    [ProvideToolWindow(typeof(GDBServerConsoleToolWindow))]
    [ProvideToolWindow(typeof(VirtualGDBOutputToolWindow))]
    [ProvideToolWindow(typeof(CombinedConsoleToolWindow))]
    [ProvideToolWindow(typeof(GDBSessionToolWindow))]
    [ProvideToolWindow(typeof(DiagnosticsToolWindow))]
    [ProvideToolWindow(typeof(EmbeddedRegistersToolWindow))]
    [ProvideToolWindow(typeof(LogCatToolWindow))]
    [ProvideToolWindow(typeof(AndroidFileManagerToolWindow))]
    [ProvideToolWindow(typeof(RawTerminalToolWindow))]
    [ProvideToolWindow(typeof(MemoryExplorerToolWindow))]
    [ProvideToolWindow(typeof(ProfilerToolWindow))]
    [ProvideToolWindow(typeof(RealTimeWatchToolWindow))]
    [ProvideToolWindow(typeof(EmbeddedIntegrationTestToolWindow))]
    [ProvideToolWindow(typeof(ChronometerToolWindow))]
    [ProvideToolWindow(typeof(CodeCoverageToolWindow))]
    [ProvideToolWindow(typeof(LiveTracingToolWindow))]
    [ProvideToolWindow(typeof(CMakeDebuggerToolWindow))]
    [ProvideToolWindow(typeof(XSCTSessionToolWindow))]
    [ProvideToolWindow(typeof(PIODebuggerToolWindow))]
    [ProvideToolWindow(typeof(ProfilingReportsToolWindow))]
    [ProvideToolWindow(typeof(LiveWatchToolWindow))]
    [ProvideToolWindow(typeof(VisualWatchToolWindow))]
    [ProvideToolWindow(typeof(AdvancedBuildLogToolWindow))]
    [ProvideToolWindow(typeof(CodeExplorerToolWindow))]
    [ProvideToolWindow(typeof(CodeExplorerDetailsToolWindow))]
    [ProvideToolWindow(typeof(SSHChannelToolWindow))]
    [ProvideToolWindow(typeof(CppEngineStatusToolWindow))]
    [ProvideToolWindow(typeof(FindSymbolResultsToolWindow))]
    [ProvideToolWindow(typeof(PreprocessorLensToolWindow))]
    [ProvideToolWindow(typeof(TracepointListWindow))]
    [ProvideToolWindow(typeof(TraceDataWindow))]
    [ProvideToolWindow(typeof(SmartTerminalToolWindowObject))]
    [ProvideToolWindow(typeof(AISessionToolWindowObject))]
    [ProvideToolWindow(typeof(AIContextToolWindowObject))]
    [ProvideToolWindow(typeof(AIDiagnosticsToolWindowObject))]
    [ProvideToolWindow(typeof(AdvancedMemoryToolWindow), MultiInstances = true)]
    [ProvideOptionPage(typeof(MainOptionsPage), MainOptionsPage.CategoryName, MainOptionsPage.PageName, 0, 0, true)]
    [ProvideOptionPage(typeof(AndroidOptionsPage), AndroidOptionsPage.CategoryName, AndroidOptionsPage.PageName, 0, 0, true)]
    [ProvideOptionPage(typeof(EmbeddedOptionsPage), EmbeddedOptionsPage.CategoryName, EmbeddedOptionsPage.PageName, 0, 0, true)]
    [ProvideOptionPage(typeof(PythonOptionsPage), PythonOptionsPage.CategoryName, PythonOptionsPage.PageName, 0, 0, true)]
    [ProvideOptionPage(typeof(ArduinoOptionsPage), ArduinoOptionsPage.CategoryName, ArduinoOptionsPage.PageName, 0, 0, true)]
    [ProvideOptionPage(typeof(XilinxOptionsPage), XilinxOptionsPage.CategoryName, XilinxOptionsPage.PageName, 0, 0, true)]
    [ProvideOptionPage(typeof(TracingSettingsPage), TracingSettingsPage.CategoryName, TracingSettingsPage.PageName, 0, 0, true)]
    [ProvideOptionPage(typeof(CMakeOptionsPage), CMakeOptionsPage.CategoryName, CMakeOptionsPage.PageName, 0, 0, true)]
    [ProvideOptionPage(typeof(CCacheOptionsPage), CCacheOptionsPage.CategoryName, CCacheOptionsPage.PageName, 0, 0, true)]
    [ProvideOptionPage(typeof(AdvancedBuildLogOptionsPage), AdvancedBuildLogOptionsPage.CategoryName, AdvancedBuildLogOptionsPage.PageName, 0, 0, true)]
    [ProvideOptionPage(typeof(SmartTerminalOptionsPage), SmartTerminalOptionsPage.CategoryName, SmartTerminalOptionsPage.PageName, 0, 0, true)]
    [ProvideOptionPage(typeof(AIOptionsPage), AIOptionsPage.CategoryName, AIOptionsPage.PageName, 0, 0, true)]
    [ProvideLanguageEditorOptionPage(typeof(Cpp.CodeCompletionOptionsPage), CppLanguageName, Cpp.CodeCompletionOptionsPage.CategoryName, Cpp.CodeCompletionOptionsPage.PageName, Cpp.CodeCompletionOptionsPage.PageName)]
    [ProvideLanguageEditorOptionPage(typeof(Cpp.TypingAssistOptionsPage), CppLanguageName, Cpp.TypingAssistOptionsPage.CategoryName, Cpp.TypingAssistOptionsPage.PageName, Cpp.TypingAssistOptionsPage.PageName)]
    [ProvideLanguageEditorOptionPage(typeof(Cpp.BracketHighlightOptionsPage), CppLanguageName, Cpp.BracketHighlightOptionsPage.CategoryName, Cpp.BracketHighlightOptionsPage.PageName, Cpp.BracketHighlightOptionsPage.PageName)]
    [ProvideLanguageEditorOptionPage(typeof(Cpp.ArgumentHintOptionsPage), CppLanguageName, Cpp.ArgumentHintOptionsPage.CategoryName, Cpp.ArgumentHintOptionsPage.PageName, Cpp.ArgumentHintOptionsPage.PageName)]
    [ProvideLanguageEditorOptionPage(typeof(Cpp.ErrorReportingOptionsPage), CppLanguageName, Cpp.ErrorReportingOptionsPage.CategoryName, Cpp.ErrorReportingOptionsPage.PageName, Cpp.ErrorReportingOptionsPage.PageName)]
    [ProvideLanguageEditorOptionPage(typeof(Cpp.FormattingOptionsPage), CppLanguageName, Cpp.FormattingOptionsPage.CategoryName, Cpp.FormattingOptionsPage.PageName, Cpp.FormattingOptionsPage.PageName)]
    [ProvideLanguageEditorOptionPage(typeof(Cpp.AdaptiveReparseOptionsPage), CppLanguageName, Cpp.AdaptiveReparseOptionsPage.CategoryName, Cpp.AdaptiveReparseOptionsPage.PageName, Cpp.AdaptiveReparseOptionsPage.PageName)]
    [ProvideLanguageEditorOptionPage(typeof(Cpp.FormattingEngineOptionsPage), CppLanguageName, Cpp.FormattingEngineOptionsPage.CategoryName, Cpp.FormattingEngineOptionsPage.PageName, Cpp.FormattingEngineOptionsPage.PageName)]
    [ProvideLanguageEditorOptionPage(typeof(Cpp.CommentOptionsPage), CppLanguageName, Cpp.CommentOptionsPage.CategoryName, Cpp.CommentOptionsPage.PageName, Cpp.CommentOptionsPage.PageName)]
    [ProvideLanguageEditorOptionPage(typeof(Cpp.IndexingOptionsPage), CppLanguageName, Cpp.IndexingOptionsPage.CategoryName, Cpp.IndexingOptionsPage.PageName, Cpp.IndexingOptionsPage.PageName)]
    [ProvideLanguageEditorOptionPage(typeof(Cpp.CodeMapOptionsPage), CppLanguageName, Cpp.CodeMapOptionsPage.CategoryName, Cpp.CodeMapOptionsPage.PageName, Cpp.CodeMapOptionsPage.PageName)]
    [ProvideLanguageEditorOptionPage(typeof(Cpp.CodeJumpsOptionsPage), CppLanguageName, Cpp.CodeJumpsOptionsPage.CategoryName, Cpp.CodeJumpsOptionsPage.PageName, Cpp.CodeJumpsOptionsPage.PageName)]
    [ProvideLanguageEditorOptionPage(typeof(Cpp.CodeExplorerOptionsPage), CppLanguageName, Cpp.CodeExplorerOptionsPage.CategoryName, Cpp.CodeExplorerOptionsPage.PageName, Cpp.CodeExplorerOptionsPage.PageName)]
    [ProvideLanguageEditorOptionPage(typeof(Cpp.OtherOptionsPage), CppLanguageName, Cpp.OtherOptionsPage.CategoryName, Cpp.OtherOptionsPage.PageName, Cpp.OtherOptionsPage.PageName)]
    [ProvideLanguageEditorOptionPage(typeof(Cpp.NavigationBarOptionsPage), CppLanguageName, Cpp.NavigationBarOptionsPage.CategoryName, Cpp.NavigationBarOptionsPage.PageName, Cpp.NavigationBarOptionsPage.PageName)]
    [ProvideLanguageEditorOptionPage(typeof(Cpp.AnnotationsOptionsPage), CppLanguageName, Cpp.AnnotationsOptionsPage.CategoryName, Cpp.AnnotationsOptionsPage.PageName, Cpp.AnnotationsOptionsPage.PageName)]
    [ProvideService(typeof(global::CppLanguageService.CppLanguageServiceObject))]
    [ProvideLanguageService(typeof(global::CppLanguageService.CppLanguageServiceObject), CppLanguageName, 0)]
    [ProvideService(typeof(CyraTecImpl.CMake.CMakeLanguageService))]
    [ProvideLanguageService(typeof(CyraTecImpl.CMake.CMakeLanguageService), CyraTecImpl.CMake.CMakeLanguageService.ServiceName, 0)]
    [ProvideLanguageExtension(typeof(CyraTecImpl.CMake.CMakeLanguageService), CyraTecImpl.CMake.CMakeLanguageService.Extension)]
    [ProvideService(typeof(Dravidor.LanguageServices.MakefileLanguageService))]
    [ProvideLanguageService(typeof(Dravidor.LanguageServices.MakefileLanguageService), Dravidor.LanguageServices.MakefileLanguageService._Name, 0)]
    [ProvideLanguageExtension(typeof(Dravidor.LanguageServices.MakefileLanguageService), Dravidor.LanguageServices.MakefileLanguageService.Extension1)]
    [ProvideLanguageExtension(typeof(Dravidor.LanguageServices.MakefileLanguageService), Dravidor.LanguageServices.MakefileLanguageService.Extension2)]
    [ProvideLanguageExtension(typeof(Dravidor.LanguageServices.MakefileLanguageService), Dravidor.LanguageServices.MakefileLanguageService.Extension3)]
    [ProvideService(typeof(PioLanguageService))]
    [ProvideLanguageService(typeof(PioLanguageService), PioLanguageService.LanguageName, 0)]
    [ProvideLanguageExtension(typeof(PioLanguageService), PioLanguageService.FileExtension)]
    [ProvideEditorFactory(typeof(PaneEditorFactory), 0)]
    [ProvideEditorExtension(typeof(PaneEditorFactory), ProfilerReportPane.ReportFileExtension, 50)]
    [ProvideEditorFactory(typeof(SettingsEditorFactory), 0)]
    [ProvideEditorExtension(typeof(SettingsEditorFactory), RealTimeWatchEditor.ReportExtension, 50)]
    [ProvideEditorFactory(typeof(LogViewEditorFactory), 0)]
    [ProvideEditorExtension(typeof(LogViewEditorFactory), TestSetEditorPane.TestSetExtension, 50)]
    [ProvideEditorFactory(typeof(CsvViewerPaneFactory), 0)]
    [ProvideEditorExtension(typeof(CsvViewerPaneFactory), CsvViewerPaneFactory.CsvExtension, 50)]
    [ProvideEditorFactory(typeof(ViewerEditorFactory), 0)]
    [ProvideEditorExtension(typeof(ViewerEditorFactory), ".vgdbsettings", 50)]
    [ProvideEditorFactory(typeof(VisualGDB.Editors.RemoteSourceFileEditorFactory), 0)]
    [ProvideEditorFactory(typeof(ClangFormatEditorFactory), 0)]
    [ProvideEditorExtension(typeof(ClangFormatEditorFactory), ClangFormatEditorFactory.FileExtension, 50)]
    [ProvideEditorLogicalView(typeof(ClangFormatEditorFactory), VSConstants.LOGVIEWID.Designer_string)]
    [ProvideEditorFactory(typeof(LinuxKernelProjectDesignerFactory), 0)]
    [ProvideEditorExtension(typeof(LinuxKernelProjectDesignerFactory), ".vkrnlproj", 50)]
    [ProvideEditorFactory(typeof(TraceFileEditorFactory), 0)]
    [ProvideEditorExtension(typeof(TraceFileEditorFactory), TraceFileEditorFactory.TraceFileExtension, 50)]
    [ProvideEditorFactory(typeof(TraceDataViewFactory), 0)]
    [ProvideProjectFactory(typeof(AdvancedProjectFactory), "VisualGDB", "VisualGDB Project Files (*.vgdbcmake;*.vgdbproj);*.vgdbcmake;*.vgdbproj", "vgdbcmake", "vgdbcmake;vgdbproj", null)]
    [ProvideObject(typeof(ProjectItemsPage))]
    [ProvideObject(typeof(DebugPage))]
    [ProvideObject(typeof(HeadersExplorerPage))]
    [ProvideObject(typeof(AdvancedPage))]
    [ProvideObject(typeof(DeploymentPage))]
    [ProvideObject(typeof(ExportedSettingsPage))]
    [AttributeRegistrar(typeof(PageRegistry))]
    public sealed class VisualGDBPackage : VisualGDBPackageCommon
    {
        /// <summary>
        /// The name of the C/C++ language service (CppLanguageServiceObject.Name), under which its
        /// editor option pages are registered.
        /// </summary>
        const string CppLanguageName = "C/C++ (VisualGDB)";
    }
}
