/*
 * Hosts the shared logic of the IDE package. InitializeAsync registers assemblies and builds a
 * list of deferred language-service factories on a background thread. It then switches to the main
 * thread to start the application host, fetch shell services, install the package's service host
 * and register project and editor factories, and sets Initialized only after all of that succeeds.
 * Other code reaches the package through ProvideActiveInstance, which waits, or shows a wait
 * window, until that flag is set. RegisterLanguageServices later runs each stored factory and
 * publishes the results, a project-open hook starts the add-in when a matching project file loads,
 * and Dispose restores the previous action runner and tears down what initialization built.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using EnvDTE;
using EnvDTE80;
using CppLanguageService;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.Win32;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.Portable.Theming;
using Dravidor.GUI.WPF;
using Task = System.Threading.Tasks.Task;
using CyraTecImpl.CMake;
using GalleRio.GUI;

namespace VisualGDB.VSPackage
{
    /// <summary>
    /// The constructor is protected, so the shell creates a derived class. The static
    /// _ActiveInstance points at whichever instance ran background initialization.
    /// </summary>
    public class VisualGDBPackageCommon : AsyncPackage
    {
        /// <summary>
        /// Assigned on the background thread before main-thread initialization ends, so a non-null
        /// value does not mean the package is ready; callers must also check Initialized.
        /// </summary>
        private static VisualGDBPackageCommon _ActiveInstance;
        /// <summary>
        /// With optional true, returns whatever _ActiveInstance holds, possibly null or not yet
        /// initialized, without waiting. Otherwise it tries to have the shell load a package, then
        /// waits for the flag, and throws OperationCanceledException if the wait ends without it.
        /// </summary>
        internal static VisualGDBPackageCommon ProvideActiveInstance(bool optional = false, DTE optionalDTE = null)
        {
            if (_ActiveInstance?.Initialized != true && !optional)
            {
                // With a DTE at hand, asks the shell to load the package with the fixed GUID. If
                // that load completed initialization, the flag is already set on return. Any
                // failure here is swallowed and the wait below takes over.
                if (optionalDTE != null)
                    try
                    {
                        ServiceProvider sp = new ServiceProvider(optionalDTE as Microsoft.VisualStudio.OLE.Interop.IServiceProvider);
                        IVsShell shell = (IVsShell)sp.GetService(typeof(SVsShell));
                        var gv = new Guid("79223681-8295-42dc-998c-8ccd3a756eaa");
                        shell.LoadPackage(ref gv, out IVsPackage pkg);

                        if (_ActiveInstance?.Initialized == true)
                            return _ActiveInstance;
                    }
                    catch
                    {
                    }


                // _ManagedIdOfMainThread is only set once main-thread initialization has begun, so
                // this matches main-thread calls made during that step or after it failed. Waiting
                // there would never end, because the flag is set later on that same thread.
                if (_ActiveInstance?.IsThisMainThread == true && !_ActiveInstance.Initialized)
                    return _ActiveInstance;

                // An STA thread shows a wait window that polls the flag. Any other thread sleeps
                // in 100 ms steps until the flag is set, with no timeout.
                if (System.Threading.Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
                    WPF.PackageWaitWindow.Show(() => _ActiveInstance?.Initialized == true);
                else
                {
                    while (_ActiveInstance?.Initialized != true)
                        System.Threading.Thread.Sleep(100);
                }

                // Reached when the wait window returns while the flag is still false, so the
                // caller gets a cancellation instead of an unready package.
                if (_ActiveInstance?.Initialized != true)
                    throw new OperationCanceledException();
            }

            return _ActiveInstance;
        }
        public bool Initialized => _Initialized;

        private bool _Initialized;
        /// <summary>
        /// Recorded when main-thread initialization starts. It stays zero until then, and managed
        /// thread ids are positive, so IsThisMainThread is false on every thread before that point.
        /// </summary>
        private int _ManagedIdOfMainThread;

        internal static ServiceProvider ServiceProvider;

        internal readonly EngineEnabledProperty CppLanguageServiceEnabledByDefault = new EngineEnabledProperty();
        /// <summary>
        /// Wraps the shared setting that enables the C/C++ engine by default. The setter saves
        /// settings at once but does not raise ValueChanged, so whoever changes Value must call
        /// OnValueChanged to notify subscribers.
        /// </summary>
        internal class EngineEnabledProperty
        {
            public bool Value
            {
                get => AppHost.ActionRunner.Settings.Common.CodingAssistance.EnableClangIntelliSenseByDefault;

                set
                {
                    AppHost.ActionRunner.Settings.Common.CodingAssistance.EnableClangIntelliSenseByDefault = value;
                    AppHost.ActionRunner.Settings.Save();
                }
            }

            public event Action<bool> ValueChanged;
            public void OnValueChanged()
            {
                // Subscribers receive the stored setting read back through the getter, not a value
                // passed in by the caller.
                ValueChanged?.Invoke(Value);
            }
        }

        /// <summary>
        /// Defaults to out-of-process. The constructor overrides it with the int stored under
        /// CppLanguageServiceSupport, cast to the enum; a missing key or a non-int value leaves
        /// this default.
        /// </summary>
        readonly CppLanguageServiceMode _CppLanguageServiceMode = CppLanguageServiceMode.OutOfProc;
        public readonly DocumentTracker DocumentManager;
        public readonly VisualStudioColorProvider FontsAndColorsReader;
        protected VisualGDBPackageCommon()
        {
            // OpenRegistryKey may return null, and the null-conditional then leaves storedMode
            // null, so the default mode is kept.
            object storedMode = AppHost.OpenRegistryKey(true)?.GetValue("CppLanguageServiceSupport");

            if (storedMode is int resolvedMode)
                _CppLanguageServiceMode = (CppLanguageServiceMode)resolvedMode;

            // These are built in the constructor, before InitializeAsync runs, so they already
            // exist on an instance that ProvideActiveInstance returns while initialization is
            // still pending.
            DocumentManager = new DocumentTracker(this);
            FontsAndColorsReader = new VisualStudioColorProvider(this);
            PortableDebugger = new DebugSessionModel();
        }

        /// <summary>
        /// Set only when a C/C++ service is hooked; otherwise it stays null and is passed to the
        /// hook as null.
        /// </summary>
        FilePathFilter _CppFilePathFilter;
        /// <summary>
        /// Hooks the text manager with the makefile and CMake language service GUIDs. When languageService is
        /// null, the C/C++ GUID stays empty and no extensions or filter are passed.
        /// </summary>
        private void DoHookTextManager(DTE dte, CppLanguageServiceObject languageService)
        {
            try
            {
                Guid cppGuid = Guid.Empty;
                string cppExtensions = null;

                if (languageService != null)
                {
                    // The lambda captures this service instance, so the hook can ask the engine,
                    // per file name, whether it should handle that file.
                    _CppFilePathFilter = fn => languageService.CanHandleCppFile(fn);
                    cppGuid = typeof(CppLanguageServiceObject).GUID;
                    // For example, two C++ extensions a and b and one C extension c give the list
                    // "a;b;c".
                    cppExtensions =
                        string.Join(";", PathUtilities2.CppExtensions) +
                        ";" +
                        string.Join(";", PathUtilities2.CExtensions);
                }

                // The DTE object is cast to the OLE service provider the hook expects. Any
                // exception in this method is reported instead of propagating into the
                // language-service factory that called it.
                TextManagerHook.GetInstance().Init(
                    (Microsoft.VisualStudio.OLE.Interop.IServiceProvider)dte,
                    typeof(Dravidor.LanguageServices.MakefileLanguageService).GUID,
                    typeof(CyraTecImpl.CMake.CMakeLanguageService).GUID,
                    cppGuid,
                    cppExtensions,
                    _CppFilePathFilter);
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportException(ex);
            }
        }
        /// <summary>
        /// Drops the C/C++ engine's cached configuration for one project. Does nothing in Disabled
        /// mode or while RegisterLanguageServices has not yet created the engine.
        /// </summary>
        internal void InvalidateLangaugeServiceSettingsForProject(string prjPath)
        {
            if (_CppLanguageServiceMode != CppLanguageServiceMode.Disabled)
            {
                if (_CppLanguageService != null)
                    _CppLanguageService.InvalidateProjectConfiguration(prjPath);
            }
        }
        bool ReportRegistrationErrors => true;

        /// <summary>
        /// A failure is reported for this factory only, so the remaining factories still register.
        /// </summary>
        void DoRegisterProjectFactory(IVsProjectFactory factory)
        {
            try
            {
                base.RegisterProjectFactory(factory);
            }
            catch (Exception ex)
            {
                if (ReportRegistrationErrors)
                    ErrorReporter.ReportException($"Failed to register the {factory.GetType().FullName} project factory: {{0}}", ex);
            }
        }
        void DoRegisterEditorFactory(IVsEditorFactory factory)
        {
            try
            {
                base.RegisterEditorFactory(factory);
            }
            catch (Exception ex)
            {
                if (ReportRegistrationErrors)
                    ErrorReporter.ReportException($"Failed to register the {factory.GetType().FullName} editor factory: {{0}}", ex);
            }
        }
        /// <summary>
        /// Runs on a thread-pool thread from InitializeAsync. No language service is created here;
        /// the list holds deferred factories that RegisterLanguageServices later invokes with a
        /// DTE.
        /// </summary>
        private void PerformBackgroundInitialization()
        {
            using (Diagnostics2.Log.Measure("Initializing assemblies", -1))
            {
                // Published before main-thread initialization, so threads waiting in
                // ProvideActiveInstance see a non-null instance whose Initialized is still false.
                _ActiveInstance = this;
                RegisterAssembly(typeof(VisualGDBPackageCommon).Assembly);
                RegisterAssembly(typeof(AppHost).Assembly);
                ThemeKeys.Register(new ThemeKeyCatalog.BrushKeys(), VSYear);
                // Each call maps the file name without its extension to the folder holding this
                // package's assembly, for the resolver to use.
                PreloadAssembly("AlviVia.dll");
                PreloadAssembly("MeldeTia.dll");
                PreloadAssembly("BSPEngine.dll");
                RegisterAssembly(typeof(ICrashDumpReporter).Assembly);
                RegisterAssembly(typeof(DynamicToolboxTools).Assembly);
                var services = new List<LanguageServiceCreator>();

                services.Add(new LanguageServiceCreator(typeof(CyraTecImpl.CMake.CMakeLanguageService), dte => new CyraTecImpl.CMake.CMakeLanguageService(DebugIntegration.IsDarkTheme())));
                services.Add(new LanguageServiceCreator(typeof(PioLanguageService), dte => new PioLanguageService()));
                services.Add(new LanguageServiceCreator(typeof(Dravidor.LanguageServices.MakefileLanguageService), dte => new Dravidor.LanguageServices.MakefileLanguageService(false)));

                // The C/C++ factory is added only outside Disabled mode. In Disabled mode
                // _CppLanguageService stays null, so the engine lookup in
                // GetExpressionUnderCursor, the welcome messages and project invalidation all skip
                // the engine.
                if (_CppLanguageServiceMode != CppLanguageServiceMode.Disabled)
                {
                    // Runs later, on the thread calling RegisterLanguageServices. Out-of-process
                    // is requested only for OutOfProc, so InProc passes false. The engine finishes
                    // its delayed initialization, the diagnostics tool window is refreshed if it
                    // exists, and the text manager is hooked if enabled. Only then is the instance
                    // stored in _CppLanguageService.
                    services.Add(new LanguageServiceCreator(typeof(CppLanguageServiceObject), dte =>
                    {
                        // Null unless the CppEngineLogDir registry value is set, so the log lines
                        // below are skipped by default.
                        var engineLog = CreateGlobalCppEngineLogIfEnabled();
                        engineLog?.WriteLine("Creating CppEngine...");
                        var languageService = new CppLanguageServiceObject(this, dte, _CppLanguageServiceMode == CppLanguageServiceMode.OutOfProc, engineLog, new IntelliSenseFeatures());
                        engineLog?.WriteLine("CppEngine created...");
                        languageService.PerformDelayedInitialization();
                        VisualGDB.Add_In.Tool_Windows.WPF.ClangIntellISenseDiagnosticsToolControl.Instance?.UpdateDataContext();

                        if (AppHost.ActionRunner.Settings.Common.CodingAssistance.PatchTextManager)
                            DoHookTextManager(dte, languageService);
                        _CppLanguageService = languageService;
                        return languageService;
                    }));
                }

                // Assigned last. RegisterLanguageServices iterates this list, so it needs
                // background initialization to have finished.
                _CreatableLanguageServices = services;
            }
        }
        /// <summary>
        /// Lets the runtime find the package's assemblies by name when another assembly asks for
        /// them (the IDE loads the package from its own folder, outside the probing path).
        /// </summary>
        static readonly AssemblyResolver2 _AssemblyResolver = new AssemblyResolver2();
        /// <summary>
        /// Keyed by the simple assembly name, without version or culture.
        /// </summary>
        static void RegisterAssembly(System.Reflection.Assembly assembly) => _AssemblyResolver.RegisterAssemblyDirectory(assembly.GetName().Name, assembly);
        static void PreloadAssembly(string fileName) => _AssemblyResolver.RegisterAssemblyPath(Path.GetFileNameWithoutExtension(fileName), Path.GetDirectoryName(typeof(VisualGDBPackageCommon).Assembly.Location));

        /// <summary>
        /// Refactoring scripts are enabled only when the edition check for that feature passes.
        /// </summary>
        private class IntelliSenseFeatures : EngineFeatures
        {
            public bool EnableRefactorScript => EditionChecker.IsAvailable(EditionChecker.Edition.RefactorScript, false);
        }

        private CppLanguageServiceObject _CppLanguageService;
        private List<LanguageServiceCreator> _CreatableLanguageServices;

        /// <summary>
        /// Pairs a service type with a factory that builds the instance once a DTE is available.
        /// </summary>
        private struct LanguageServiceCreator
        {
            public Type Type;
            public Func<DTE, ExtraImageSource> Factory;

            public LanguageServiceCreator(Type type, Func<DTE, ExtraImageSource> factory)
            {
                Type = type;
                Factory = factory;
            }
        }

        /// <summary>
        /// The numeric values matter because the registry int is cast directly to this enum: 0 is
        /// Disabled, 1 OutOfProc, 2 InProc.
        /// </summary>
        private enum CppLanguageServiceMode
        {
            Disabled,
            OutOfProc,
            InProc,
        }

        /// <summary>
        /// Used for theme registration and as the second value of the service host configuration.
        /// </summary>
        const int VSYear = 2017;
        /// <summary>
        /// Idle-time container that holds each registered language service. It is created during
        /// main-thread initialization, so RegisterLanguageServices and
        /// EnsureAllFontsAndColorsItemsExist depend on that step having succeeded.
        /// </summary>
        private OleIdleComponent _LanguageServiceContainer;

        /// <summary>
        /// Base initialization runs first, then the background step on the thread pool, then the
        /// switch to the UI thread for shell-dependent work. The token reaches base initialization
        /// and the thread switch but not Task.Run.
        /// </summary>
        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            await base.InitializeAsync(cancellationToken, progress);
            await Task.Run(() =>
            {
                PerformBackgroundInitialization();
            });

            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            RunSynchronousInitializationFromMainThread();
        }

        /// <summary>
        /// Installed as the font engine's load callback. Copies the IDE's source-code font and size
        /// into application-wide resources. The terminal keys get the IDE's terminal font only when
        /// it exists and UseCommandWindowFont is on; otherwise they reuse the code font, and if
        /// neither exists they stay unchanged.
        /// </summary>
        private void LoadFonts(FontEngine fontEngine)
        {
            try
            {
                FontColorTheme allSettings = FontsAndColorsReader.GetFontColorTheme();

                var resources = Application.Current;
                FontFamily codeFont = allSettings.SourceCode.FontData?.FontFamily;
                if (codeFont != null)
                {
                    resources.Resources[Dravidor.GUI.Portable.CommonThemeKeys.Fonts.CodeFontFamilyKey] = codeFont;
                    resources.Resources[Dravidor.GUI.Portable.CommonThemeKeys.Fonts.CodeFontSizeKey] = allSettings.SourceCode.Size;
                }

                if (allSettings.TerminalFontData?.FontFamily is FontFamily fnt && AppHost.ActionRunner.Settings.Common.GUI.UseCommandWindowFont)
                {
                    resources.Resources[Dravidor.GUI.Portable.CommonThemeKeys.Fonts.TerminalFontFamilyKey] = fnt;
                    resources.Resources[Dravidor.GUI.Portable.CommonThemeKeys.Fonts.TerminalFontSizeKey] = allSettings.TerminalFontSize;
                }
                else if (codeFont != null)
                {
                    resources.Resources[Dravidor.GUI.Portable.CommonThemeKeys.Fonts.TerminalFontFamilyKey] = codeFont;
                    resources.Resources[Dravidor.GUI.Portable.CommonThemeKeys.Fonts.TerminalFontSizeKey] = allSettings.SourceCode.Size;
                }
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportException(ex);
            }
        }

        /// <summary>
        /// Must run on the UI thread after PerformBackgroundInitialization. Initialized becomes
        /// true only if every step in the try block succeeds. After an exception the flag stays
        /// false, so threads in ProvideActiveInstance keep waiting.
        /// </summary>
        private void RunSynchronousInitializationFromMainThread()
        {
            AppHost.Initialize(null, null, null);
            RemoteErrorInfo.Init();
            _ManagedIdOfMainThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
            // On each IDE theme change, the themed combo-box glyph colour is passed as the
            // reference colour for re-theming.
            VSColorTheme.ThemeChanged += e => { IDEThemingEngine.NotifyColorsChanged(AppHost.GUIService, VSColorTheme.GetThemedColor(EnvironmentColors.ComboBoxGlyphColorKey).ToWPFColor()); };

            AppHost.GUIService.FontEngine.FontLoadCallback = LoadFonts;
            FontsAndColorsReader.RegisterThemes(AppHost.GUIService);

            try
            {
                // The ?? throw turns a missing service into an exception, which skips everything
                // below, including setting Initialized.
                var cm = GetService<SOleComponentManager, IOleComponentManager>() ?? throw new Exception("Missing SOleComponentManager");
                var sm = GetService<SVsShellMonitorSelection, IVsMonitorSelection>() ?? throw new Exception("Failed to get the selection monitor");
                var cs = GetService<IMenuCommandService, OleMenuCommandService>() ?? throw new Exception("Failed to get the menu command service");
                var solution = GetService<SVsSolution, IVsSolution>() ?? throw new Exception("Missing SVsSolution");

                bool useProxyAddIn = false;

                using (Diagnostics2.Log.Measure("Registering factories", -1))
                {
                    ProjectLoadMonitor = new SolutionEventListener(solution);
                    ProjectLoadMonitor.ProjectOpened += ProjectLoadMonitor_VCProjectLoadedHook;

                    CommandManager = new MenuCommandManager(cs, sm, CodeCategoryTable.Entries);
                    // Any change to the commands starts the add-in, with failures thrown.
                    CommandManager.CommandsChanged += () => { EnsureAddInIsInitialized(true); };

                    _LanguageServiceContainer = new OleIdleComponent(cm);

                    var pkgConfig = new ServiceHost.Size2(15, VSYear);

                    // The previous action runner is saved so that Dispose can put it back once the
                    // package's host is gone.
                    _FallbackHost = AppHost.ActionRunner;
                    // From here on, AppHost.ActionRunner is the package's host, so settings reads
                    // such as those in EngineEnabledProperty go through it.
                    AppHost.ActionRunner = Host = new ServiceHost(this, pkgConfig, new ServiceRegistry());

                    // In GUI testing, a startup command is registered and a title updater is
                    // created; Dispose disposes the updater.
                    if (Host.IsGuiTesting)
                    {
                        CommandManager.RegisterStartupCommand();
                        _GUITestingHelper = new TestHostTitleUpdater(this);
                    }

                    if (!useProxyAddIn)
                    {
                        DoRegisterProjectFactory(new AdvancedProjectFactory(this));
                        DoRegisterEditorFactory(new PaneEditorFactory(this));
                        DoRegisterEditorFactory(new SettingsEditorFactory(this));
                        DoRegisterEditorFactory(new LogViewEditorFactory(this));
                        DoRegisterEditorFactory(new CsvViewerPaneFactory(this));
                        DoRegisterEditorFactory(new ViewerEditorFactory(this));
                        DoRegisterEditorFactory(new VisualGDB.Editors.RemoteSourceFileEditorFactory(this));
                        DoRegisterEditorFactory(new ClangFormatEditorFactory(this));
                        DoRegisterEditorFactory(new LinuxKernelProjectDesignerFactory(this));
                        DoRegisterEditorFactory(new TraceFileEditorFactory(this));
                        DoRegisterEditorFactory(new TraceDataViewFactory(this));
                    }
                }

                // Set before the deferred callback below, so that code and any
                // ProvideActiveInstance caller already see a ready package.
                _Initialized = true;
                AppHost.RunOutsideLock(() =>
                {
                    ProjectLoadMonitor.Initialize();
                    CommandManager.RefreshStartupProject();
                });
            }
            catch (Exception ex)
            {
                Diagnostics2.Log.Error(ex, "failed to initialize");
                ErrorReporter.ReportException(ex);
            }
        }

        /// <summary>
        /// Null until the C/C++ factory has run, and always null in Disabled mode.
        /// </summary>
        internal CppLanguageServiceObject GetCppLanguageServiceInstance()
        {
            return _CppLanguageService;
        }

        internal MenuCommandManager CommandManager { get; private set; }
        ProjectWizardComponent _FallbackHost;
        internal SolutionEventListener ProjectLoadMonitor { get; private set; }
        internal ServiceHost Host { get; private set; }

        /// <summary>
        /// Reads the whole project file and checks it for three markers. On the first match it
        /// starts the add-in and unsubscribes, so later projects are no longer scanned. A project
        /// without a match, or a file that fails to read, leaves the handler attached; a read
        /// failure is also logged and reported.
        /// </summary>
        private void ProjectLoadMonitor_VCProjectLoadedHook(IVsHierarchy hier, EnvDTE.Project project)
        {
            try
            {
                using (Diagnostics2.Log.Measure($"Checking if a VisualGDB-based project is being loaded...", -1))
                {
                    string[] vgdbProjectMarkers = new[] { "<Platform>VisualGDB</Platform>", "$(VISUALGDB_DIR)", ".vgdbsettings" };

                    bool vgdbProject = false;

                    // FileShare.ReadWrite lets the file be read while another handle still has it
                    // open for writing.
                    using (var stream = File.Open(project.FullName, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite))
                    {
                        var buf = new byte[stream.Length];
                        stream.Read(buf, 0, buf.Length);
                        // ASCII decoding is enough because the markers are plain ASCII; non-ASCII
                        // bytes decode to '?' and cannot produce a false match.
                        var projectText = Encoding.ASCII.GetString(buf);

                        foreach (var marker in vgdbProjectMarkers)
                        {
                            if (projectText.Contains(marker))
                            {
                                vgdbProject = true;
                                Diagnostics2.Log.Info("Loading VisualGDB");
                                break;
                            }
                        }
                    }

                    if (vgdbProject)
                    {
                        Diagnostics2.Log.Info($"{project.FullName} is a VisualGDB project. Loading VisualGDB...");
                        // throwOnFailure is left false here, so a failed start does not throw out
                        // of this handler.
                        EnsureAddInIsInitialized();
                        ProjectLoadMonitor.ProjectOpened -= ProjectLoadMonitor_VCProjectLoadedHook;
                    }
                    else
                    {
                        Diagnostics2.Log.Info($"{project.FullName} is not a VisualGDB project.");
                    }
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.Log.Error(ex, "failed to handle project load");
                ErrorReporter.ReportException(ex);
            }
        }

        /// <summary>
        /// Returns a log writer in the directory named by CppEngineLogDir, or null when that value
        /// is absent or not a string. A null registry key throws inside the outer try and also
        /// yields null. Directory or file errors are reported and yield null as well.
        /// </summary>
        private StreamWriter CreateGlobalCppEngineLogIfEnabled()
        {
            try
            {
                if (AppHost.OpenRegistryKey(true).GetValue("CppEngineLogDir") is string dir)
                {
                    try
                    {
                        Directory.CreateDirectory(dir);
                        // The file name is the current local time as a file-time number, so each
                        // engine creation gets its own file.
                        var writer = File.CreateText($@"{dir}\{(ulong)DateTime.Now.ToFileTime()}.log");
                        // AutoFlush writes each line straight to the file, so the log is complete
                        // up to its last line even if the writer is never closed.
                        writer.AutoFlush = true;
                        return writer;
                    }
                    catch (Exception ex)
                    {
                        ErrorReporter.ReportException(ex);
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Splits the command line on spaces and returns true when any token, compared
        /// case-insensitively, is /build, /rebuild, /deploy or /clean. For example, "x.sln /Build
        /// Debug" gives true. A null argument string or any exception gives false.
        /// </summary>
        private static bool IsDTELaunchedInCommandLineMode(DTE dte)
        {
            try
            {
                var args = dte.CommandLineArguments;
                if (args == null)
                    return false;

                foreach (string t in args.Split(' '))
                {
                    var lt = t.ToLower();
                    if (lt == "/build" || lt == "/rebuild" || lt == "/deploy" || lt == "/clean")
                        return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Needs Host, which is assigned during main-thread initialization.
        /// </summary>
        internal AddIn EnsureAddInIsInitialized(bool throwOnFailure = false)
        {
            return Host.GetServices(throwOnFailure);
        }

        #region Language Services
        public IVsOutputWindow VSOutputWindow => (IVsOutputWindow)GetService(typeof(SVsOutputWindow));

        #region Registration
        /// <summary>
        /// Call this after initialization with a DTE. Under a UI thread lock, each stored factory
        /// is run and its result wrapped. The wrapped service is added to the idle container and
        /// published, promoted, under the type of its Configuration2 object. A COMException leads
        /// to the missing Visual C++ prompt, other exceptions are reported, and either one ends the
        /// loop, so later services are not registered.
        /// </summary>
        internal void RegisterLanguageServices(DTE dte)
        {
            DocumentManager.RegisterLanguageService(ToolWindowMarker.Instance);

            try
            {
                using (new UIThreadLock())
                {
                    foreach (var sc in _CreatableLanguageServices)
                    {
                        var service = new VisualGdbLanguageService(this, sc.Factory(dte));

                        _LanguageServiceContainer.RegisterComponent(service);
                        ((IServiceContainer)this).AddService(service.Configuration2.GetType(), service, true);
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex is COMException)
                    ReportMissingVCPPTools();
                else
                    ErrorReporter.ReportException("Failed to register language service: {0}", ex);
            }
        }
        #endregion

        public event EventHandler Disposing;

        TestHostTitleUpdater _GUITestingHelper;

        /// <summary>
        /// Disposing is raised before anything is torn down. The remaining teardown follows, ending
        /// with the base package.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            Disposing?.Invoke(this, EventArgs.Empty);
            _GUITestingHelper?.Dispose();

            if (_LanguageServiceContainer != null)
            {
                _LanguageServiceContainer.Dispose();
                _LanguageServiceContainer = null;
            }

            CommandManager?.Dispose();
            ProjectLoadMonitor?.Dispose();

            // The previous runner is restored before the host is disposed, so nothing reaching
            // AppHost.ActionRunner after this point gets the host being disposed.
            AppHost.ActionRunner = _FallbackHost;
            Host?.Dispose();
            base.Dispose(disposing);
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Uses instance 0. With createIfMissing false, returns null when the window was never
        /// created.
        /// </summary>
        public _ControlClass GetToolWindow<_ControlClass>(bool createIfMissing = true) where _ControlClass : ToolWindowPane
        {
            return FindToolWindow(typeof(_ControlClass), 0, createIfMissing) as _ControlClass;
        }

        /// <summary>
        /// ShowNoActivate leaves focus where it was. Throws when the window or its frame cannot be
        /// obtained.
        /// </summary>
        public _ControlClass ShowToolWindow<_ControlClass>() where _ControlClass : ToolWindowPane
        {
            if (FindToolWindow(typeof(_ControlClass), 0, true) is _ControlClass ctrl && ctrl.Frame != null)
            {
                ((IVsWindowFrame)ctrl.Frame).ShowNoActivate();
                return ctrl;
            }

            throw new Exception("Cannot create tool window of type " + typeof(_ControlClass).Name);
        }

        #region Advanced Tool Windows
        /// <summary>
        /// number selects the window instance, so several copies of the same window type can
        /// coexist. Show also activates the window, and the hosted control is returned.
        /// </summary>
        public TControl ShowAdvancedToolWindow<TControl, TWindow>(int number)
            where TControl : System.Windows.FrameworkElement, IToolWindowBase
            where TWindow : FrameworkControlToolWindow<TControl>
        {
            if (FindToolWindow(typeof(TWindow), number, true) is TWindow ctrl && ctrl.Frame != null)
            {
                ((IVsWindowFrame)ctrl.Frame).Show();
                return ctrl.GetControl(true);
            }
            else
                throw new Exception("Cannot create tool window of type " + typeof(TWindow).Name);
        }

        #endregion

        public _Page GetSettingsPage<_Page>() where _Page : DialogPage
        {
            return (_Page)GetDialogPage(typeof(_Page));
        }

        #region VC++ Checks and Support
        public bool IsThisMainThread => _ManagedIdOfMainThread == System.Threading.Thread.CurrentThread.ManagedThreadId;

        /// <summary>
        /// Logs only when an inner exception is given. Telemetry is sent only when the user answers
        /// yes.
        /// </summary>
        public static void ReportMissingVCPPTools(string message = null, Exception innerException = null)
        {
            if (innerException != null)
                Diagnostics2.Log.Error(innerException, message ?? "VC++ package missing");

            if (ErrorReporter.AskYesNo("Your Visual Studio installation appears to be missing Visual C++. Do you want to display instructions on resolving it?"))
                TelemetryReporter2.Report(TelemetryReporter2.TelemetryEvent.MissingVCPPTools);
        }

        #endregion
        #region Miscellaneous
        /// <summary>
        /// Does nothing unless the C/C++ engine exists and the registry key opens. On the first
        /// run, with FeatureCheckoutComplete missing or 0, CheckoutFeatures sets the default: empty
        /// or "*" enables the engine, otherwise CppEngine must be a whole entry. For example,
        /// "A;CppEngine" becomes ";A;CppEngine;" and matches, while "CppEngineX" does not. The flag
        /// is then stored so this runs once.
        /// </summary>
        public void CheckoutFeaturesAndShowWelcomeMessages()
        {
            if (_CppLanguageService != null)
            {
                RegistryKey key = AppHost.OpenRegistryKey(true);
                if (key == null)
                    return;

                if (!(key.GetValue("FeatureCheckoutComplete") is int flag) || flag == 0)
                {
                    string checkoutFeatures = key.GetValue("CheckoutFeatures") as string;
                    if (string.IsNullOrEmpty(checkoutFeatures))
                        checkoutFeatures = "*";

                    AppHost.ActionRunner.Settings.Common.CodingAssistance.EnableClangIntelliSenseByDefault = checkoutFeatures == "*" || (";" + checkoutFeatures + ";").Contains(";CppEngine;");
                    AppHost.ActionRunner.Settings.Save();
                    key.SetValue("FeatureCheckoutComplete", 1);
                }

                // The welcome message may change engineEnabled by reference. The result is written
                // to EnabledFeatures, as "CppEngine;" or empty, and saved to settings only if it
                // differs.
                string enabled = "";
                bool engineEnabled = AppHost.ActionRunner.Settings.Common.CodingAssistance.EnableClangIntelliSenseByDefault;
                _CppLanguageService.ShowWelcomeMessageIfEnabled(ref engineEnabled, "VisualGDB");
                if (engineEnabled)
                    enabled += "CppEngine;";

                key.SetValue("EnabledFeatures", enabled);

                if (engineEnabled != AppHost.ActionRunner.Settings.Common.CodingAssistance.EnableClangIntelliSenseByDefault)
                {
                    AppHost.ActionRunner.Settings.Common.CodingAssistance.EnableClangIntelliSenseByDefault = engineEnabled;
                    AppHost.ActionRunner.Settings.Save();
                }
            }
        }
        #endregion

        /// <summary>
        /// Unchecked cast: the service registered under _Service must implement _Iface, or an
        /// InvalidCastException follows. A missing service gives null when _Iface is a reference
        /// type.
        /// </summary>
        public _Iface GetService<_Service, _Iface>()
        {
            return (_Iface)GetService(typeof(_Service));
        }

        public object GetServiceRaw(Type type)
        {
            return GetService(type);
        }

        /// <summary>
        /// Depends on _LanguageServiceContainer, which main-thread initialization creates.
        /// </summary>
        internal void EnsureAllFontsAndColorsItemsExist(DTE dte)
        {
            _LanguageServiceContainer.ResetAllCaches(dte, this);
        }

        /// <summary>
        /// Finds the file behind a project item or hierarchy node and, if it is open in a text
        /// view, returns the expression at the caret. The C/C++ engine's fully qualified name is
        /// tried first. If the engine is absent, throws or returns nothing, the span the view
        /// reports is used instead. A failing view call returns null.
        /// </summary>
        internal string GetExpressionUnderCursor(object contextObj)
        {
            string path = null;

            // Only the first file name of a project item is used.
            if (contextObj is EnvDTE.ProjectItem sel)
                path = sel.FileNames[0];
            else if (contextObj is HierarchyNode2 entry)
                entry.Owner.GetCanonicalName(entry.Index, out path);

            if (path == null)
                return null;

            if (VsShellUtilities.IsDocumentOpen(this, path, Guid.Empty, out _, out _, out var frame) && frame != null)
            {
                var txt = VsShellUtilities.GetTextView(frame);
                if (txt != null)
                {
                    if (ErrorHandler.Failed(txt.GetCaretPos(out int line, out int pos)))
                        return null;

                    try
                    {
                        if (_CppLanguageService is CppLanguageServiceObject cpp)
                        {

                            txt.GetBuffer(out var bufferPtr);
                            string lineText = null;
                            int lineLength = 0;
                            // Without a buffer, the null-conditional calls leave lineText null and
                            // lineLength 0, and the engine is still asked with a null line.
                            bufferPtr?.GetLengthOfLine(line, out lineLength);
                            bufferPtr?.GetLineText(line, 0, line, lineLength, out lineText);

                            if (cpp.TryGetExpressionFQN(path, line, pos, lineText) is string cppExpr)
                                return cppExpr;
                        }
                    }
                    catch
                    {
                    }


                    // Fallback path, also reached after engine errors, which are ignored above.
                    // WORDEXT_FINDEXPRESSION asks the view for the extent of the expression around
                    // the caret rather than a single word, and that one span is then read back as
                    // text.
                    TextSpan[] wordExtent = new TextSpan[1];
                    if (ErrorHandler.Failed(txt.GetWordExtent(line, pos, (uint)WORDEXTFLAGS.WORDEXT_FINDEXPRESSION, wordExtent)))
                        return null;
                    if (ErrorHandler.Failed(txt.GetTextStream(wordExtent[0].iStartLine, wordExtent[0].iStartIndex, wordExtent[0].iEndLine, wordExtent[0].iEndIndex, out string txtCode)))
                        return null;
                    return txtCode;
                }
            }

            return null;
        }

        private DTE _CachedDTE;
        public DTE DTE
        {
            get
            {
                try
                {
                    // A DTE is cached only once obtained. A null result or an exception is not
                    // cached, so later calls retry.
                    if (_CachedDTE == null)
                        _CachedDTE = GetService<DTE, DTE>();
                    return _CachedDTE;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Any failure, including an id that Item does not know or a null DTE, counts as not
        /// visible.
        /// </summary>
        public bool IsToolWindowVisible(string id)
        {
            try
            {
                return DTE.Windows.Item(id) is Window2 window && window.Visible;
            }
            catch
            {
                return false;
            }
        }

        internal EnvDTE.Window GetActiveMemoryWindow()
        {
            foreach (EnvDTE.Window window in DTE.Windows)
            {
                // Returns the first visible window whose ObjectKind equals this fixed string;
                // string equality is case-sensitive.
                if (window.ObjectKind == "{350F9856-A72B-11D2-8AD0-00C04F79E479}" && window.Visible)
                    return window;
            }

            return null;
        }

        public void CloseAllWindows()
        {
            var shell = GetService<SVsUIShell, IVsUIShell>();
            // Walks the ProvideToolWindow attributes on the concrete package type. Because
            // createIfMissing is true, windows never opened are created just to be hidden.
            foreach (var attrData in GetType().GetCustomAttributes(true).OfType<ProvideToolWindowAttribute>())
            {
                if (attrData.ToolType != null)
                {
                    if (FindToolWindow(attrData.ToolType, 0, true)?.Frame is IVsWindowFrame frame)
                        frame.Hide();
                }
            }
        }

        /// <summary>
        /// Prefixes already registered, so each one is added to the debugger once per package
        /// instance. Failed registrations are not recorded, so the next call retries them.
        /// </summary>
        HashSet<string> _DebuggableURLTypes = new HashSet<string>();
        public void EnsureURLIsDebuggable(string url)
        {
            // A URL without a prefix gives null and is ignored. Otherwise the prefix plus ':' is
            // registered; for example, the prefix "ssh" registers "ssh:".
            string type = KeyValueSplitter.GetPrefix(url, ':', null);
            if (type == null)
                return;

            if (_DebuggableURLTypes.Contains(type))
                return;

            try
            {
                ErrorHandler.ThrowOnFailure(GetService<IVsDebuggableProtocol, IVsDebuggableProtocol>().AddDebuggableProtocol(type + ":"));
                _DebuggableURLTypes.Add(type);
            }
            catch (Exception ex)
            {
                Diagnostics2.Log.Error(ex, "failed to mark " + url + " as debuggable");
            }
        }

        public const bool ShowNewProjectCommand = false;

        private EditableFileStore _EditMgr;
        /// <summary>
        /// Created on first access and shares the package's document tracker.
        /// </summary>
        internal EditableFileStore EditableFileManager => _EditMgr ?? (_EditMgr = new EditableFileStore(DocumentManager, Diagnostics2.Log));
        #endregion

        #region Portable debugger integration
        /// <summary>
        /// The IDE's debugger model (IProjectServiceHostFeatures.Debugger) that the debugger tool
        /// windows follow; DebugSessionHandler attaches each GDB session to it when it starts.
        /// </summary>
        internal readonly DebugSessionModel PortableDebugger;
        #endregion

    }

}
