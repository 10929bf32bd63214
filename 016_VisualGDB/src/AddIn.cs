/*
 * Plugs the VisualGDB extension into Visual Studio. The constructor runs a fixed sequence of
 * steps. It checks activation state, initializes the application host and hooks build and
 * startup-project events. It captures the GUI thread's synchronization context, applies options
 * taken from settings, and builds the AI engine from profile files. Tool windows are not created
 * during construction: OnCommandsReady must be called afterwards to create them and apply the
 * current startup project. Two static flags, fontColorsDirty and launchPatcherInstalled, are
 * shared by every instance in the process. An AssemblyResolve handler maps two assembly names onto
 * an assembly that is already loaded.
 */
using BSPEngine;
using CommonAIClients;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using Dravidor.GUI.Portable.Services;
using ObroVex.GUI.ToolWindows;
using GardaTec.Terminal.LowLevel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using VisualGDB;
using VisualGDB.Add_In;
using VisualGDB.Add_In.Tool_Windows;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using VisualGDB.GUI.AdvancedAnalysis.GUI;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch;
using VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch;
using VisualGDB.GUI.AdvancedAnalysis.LiveWatch;
using VisualGDB.GUI.Portable.Analysis;
using VisualGDB.GUI.Portable.Debugging;
using VisualGDB.GUI.Portable.Embedded.PeripheralRegisters;
using VisualGDB.GUI.Portable.ToolWindows;
using VisualGDB.Integration.RaspberryPi.GUI.RaspberryPi.PIO;
using VisualGDB.VSPackage;
using VisualGDB.WPF.IntegrationTests;

internal partial class AddIn : StartupProjectController, IDisposable
{
    /// <summary>
    /// Static so that a MarkFontsDirty call made before any AddIn exists is still seen: the next
    /// constructor clears the flag and invalidates the C++ project configuration.
    /// </summary>
    private static bool fontColorsDirty;
    private ConsoleWindowSet launchState;
    private ToolWindowPane2<CombinedOutputToolControl.ControllerImpl, CombinedConsoleToolWindow, ConsoleActivationReason> combinedConsoleWindow;
    internal ToolWindowPane2<GDBSessionToolControl.ModelImpl, GDBSessionToolWindow, GDBSessionActivationReason> gdbSessionWindow;
    internal ToolWindowController<SshChannelToolControl, SSHChannelToolWindow, SSHConsoleActivationReason> sshChannelWindow;
    private ToolWindowController<DiagnosticsToolControl, DiagnosticsToolWindow, NoActivationReason> diagnosticsWindow;
    internal ToolWindowPane2<HardwareRegistersToolControl.ControllerImpl, EmbeddedRegistersToolWindow, HardwareRegistersActivationReason> embeddedRegistersWindow;
    private ToolWindowController<LogcatControl, LogCatToolWindow, NoActivationReason> logCatWindow;
    private ToolWindowController<FileManagerModel, AndroidFileManagerToolWindow, NoActivationReason> AndroidFileManagerWindow;
    internal ToolWindowPane2<LowLevelTerminalToolControl.ModelImpl, RawTerminalToolWindow, RawTerminalActivationReason> RawTerminalWindow;
    internal ToolWindowController<MemoryExplorerToolControl, MemoryExplorerToolWindow, MemoryExplorerActivationReason> MemoryExplorerWindow;
    private ToolWindowController<ProfilerModel, ProfilerToolWindow, ProfilerActivationReason> profilerWindow;
    internal ToolWindowController<RealTimeWatchToolControl, RealTimeWatchToolWindow, RealTimeWatchActivationReason> RealTimeWatchWindow;
    private ToolWindowController<IntegrationTestStatusToolControl, EmbeddedIntegrationTestToolWindow, IntegrationTestActivationReason> integrationTestWindow;
    internal ToolWindowController<ChronometerToolControl, ChronometerToolWindow, ChronometerActivationReason> chronometerWindow;
    internal ToolWindowController<CoverageReportsToolControl, CodeCoverageToolWindow, CodeCoverageActivationReason> CodeCoverageWindow;
    internal ToolWindowController<LiveTracingToolControl, LiveTracingToolWindow, HardwareTracingActivationReason> liveTracingWindow;
    internal ToolWindowController<CMakeDebugToolControl, CMakeDebuggerToolWindow, CMakeDebuggerActivationReason> cmakeDebuggerWindow;
    internal ToolWindowPane2<XSCTSessionToolControl.ControllerImpl, XSCTSessionToolWindow, NoActivationReason> xsctSessionWindow;
    internal ToolWindowController<PIODebuggerToolControl, PIODebuggerToolWindow, PIODebuggerActivationReason> pioDebuggerWindow;
    internal ToolWindowController<ProjectReportsToolControl, ProfilingReportsToolWindow, ProjectReportsActivationReason> ProfilingReportsWindow;
    internal ToolWindowController<VisualWatchToolControl, VisualWatchToolWindow, VisualWatchActivationReason> visualWatchWindow;
    internal ToolWindowController<LiveWatchToolControl, LiveWatchToolWindow, LiveWatchActivationReason> liveWatchWindow;
    internal ToolWindowController<AdvancedBuildLogToolControl, AdvancedBuildLogToolWindow, NoActivationReason> advancedBuildLogWindow;
    internal ToolWindowController<CodeExplorerToolControl, CodeExplorerToolWindow, CodeExplorerActivationReason> codeExplorerWindow;
    private ToolWindowController<CodeExplorerDetailsToolControl, CodeExplorerDetailsToolWindow, NoActivationReason> codeExplorerDetailsWindow;
    private ToolWindowController<ClangIntellISenseDiagnosticsToolControl, CppEngineStatusToolWindow, NoActivationReason> cppEngineStatusWindow;
    internal ToolWindowPane2<GardaTec.Search.SymbolResultsToolWindow.ModelImpl, FindSymbolResultsToolWindow, ReferenceSearchWindow.ActivationReason> findSymbolResultsWindow;
    private ToolWindowController<PreprocessorLensHost, PreprocessorLensToolWindow, NoActivationReason> PreprocessorLensWindow;
    internal ToolWindowController<TracePointsToolControl, TracepointListWindow, SoftwareTracingActivationReason> tracepointListWindow;
    internal ToolWindowController<TraceDataToolControl, TraceDataWindow, SoftwareTracingActivationReason> traceDataWindow;
    internal ToolWindowPane2<GardaTec.Terminal.SmartTerminalToolWindow.ModelImpl, SmartTerminalToolWindowObject, NoActivationReason> smartTerminalWindow;
    internal ToolWindowPane2<AdvancedLinearSessionWindow.ModelImpl, AISessionToolWindowObject, NoActivationReason> aiSessionWindow;
    internal ToolWindowPane2<ContextFineTuningWindow.ModelImpl, AIContextToolWindowObject, NoActivationReason> aiContextWindow;
    internal ToolWindowPane2<ObroVex.GUI.ToolWindows.AIDiagnosticsToolWindow.ViewModel, AIDiagnosticsToolWindowObject, NoActivationReason> aiDiagnosticsWindow;
    /// <summary>
    /// Created as the constructor's first step, so ToolItems returns a list rather than null once
    /// construction has started.
    /// </summary>
    private List<ControllerBase> toolItems;
    private CommandBase3 AndroidLogCommand;
    /// <summary>
    /// Captured in the constructor by creating a WinForms control, then handed to
    /// ActivationService.
    /// </summary>
    private SynchronizationContext guiSyncContext;
    private BuildManagerHook buildManagerHook;
    public readonly BuildLogManager projectLoadHandler;
    public readonly DebugIntegration ConsoleFocusService;
    public readonly ProjectContextTracker solutionEventSink;
    private readonly ShortcutCommandProvider sessionMonitor;
    internal readonly ToolCommandSet toolCommands;
    public readonly AIEngine aiEngine;
    private GuiHostImpl guiHost;
    internal readonly CppBuildErrorTracker aiHost;
    internal readonly ActivationService guiDispatcher;
    /// <summary>
    /// Static, so RegisterVisualGDBDebugEngine runs at most once per process even if several AddIn
    /// instances are constructed.
    /// </summary>
    private static bool launchPatcherInstalled;
    private InlineBuilder WindowHost;
    private ModernGDBDebugEngineWatcher.SettingsStore settingsStore;
    private ModernGDBDebugEngineWatcher.SessionState sessionState;
    private int LoadSuppressionCount;
    private CommandHandlers commandHandlers;
    internal AddLiveVariableCmd AddLiveVariableCommand;
    internal AddVisualWatch AddVisualWatchCommand;
    internal StepOverInterrupts StepOverInterruptsCommand;
    internal RestartEmbeddedDevice RestartDeviceCommand;
    /// <summary>
    /// Created only when DeadlockCheckTimeout is nonzero; otherwise it stays null.
    /// </summary>
    private readonly DeadlockWatchdog deadlockWatchdog;
    private int loadNestingDepth;
    internal int pendingBuilds;

    /// <summary>
    /// Gives the base Dte object under another name; the constructor passes it to GuiHostImpl.
    /// </summary>
    public EnvDTE.DTE Dte2
    {
        get
        {
            return this.Dte;
        }
    }

    /// <summary>
    /// Only sets the flag; the work happens in the next constructor, which resets the flag before
    /// invalidating, so one mark causes one invalidation.
    /// </summary>
    public static void MarkFontsDirty()
    {
        AddIn.fontColorsDirty = true;
    }

    internal IEnumerable<ControllerBase> ToolItems
    {
        get
        {
            return this.toolItems;
        }
    }

    /// <summary>
    /// Prompt used by CheckActivation when activation.key already exists; a No answer skips reading
    /// the stored key.
    /// </summary>
    private static string ExpectedValue
    {
        get
        {
            return "Thank you for updating VisualGDB. Do you want to activate this new version now?";
        }
    }

    /// <summary>
    /// Prompt asked before the second activation path runs; when the host is not interactive it is
    /// not shown and that path runs anyway.
    /// </summary>
    private static string SecondaryCheckValue
    {
        get
        {
            return "Your VisualGDB trial key is invalid. Do you want to repair it?";
        }
    }

    /// <summary>
    /// Returns a message for the constructor to show later, or null. Only the first branch can
    /// produce a result: a license key string returned by CheckLicense. The second branch shows its
    /// messages at once and returns null. Nothing runs when FloatingMode is nonzero or when either
    /// of the two other leading conditions fails.
    /// </summary>
    private string CheckActivation()
    {
        string text = null;
        LicenseChecker keyStore = new LicenseChecker();
        DateTime expirationDate = cv2.k();
        string name = "SOFTWARE\\Dravidor\\VisualGDB\\Settings";
        // A missing key, a missing value or a value that is not a 32-bit integer all give 0 here.
        // So only a nonzero DWORD skips the check: for example, FloatingMode = 1 makes the method
        // return null without doing anything.
        int floatingMode = (Registry.CurrentUser.OpenSubKey(name)?.GetValue("FloatingMode") as int?).GetValueOrDefault();
        if (!lf2.r.b() && !TelemetryEvents.q.r() && floatingMode == 0)
        {
            string key;
            int days;
            if (cv2.j())
            {
                string directory = AppHost.DataDirectory;
                bool checkKey = true;
                try
                {
                    // Reading the stored key is skipped only if activation.key exists, the host
                    // can ask its user (not silent or automated), and the user declines the update prompt. Any
                    // exception during this test leaves checkKey true, so the key is still read.
                    if (AppHost.ActionRunner.IsInteractive && File.Exists(Path.Combine(directory, "activation.key")) && !ErrorReporter.AskYesNo(AddIn.ExpectedValue))
                    {
                        checkKey = false;
                    }
                }
                catch
                {
                }
                // Stays true unless the prompt above was declined, including when that test threw.
                if (checkKey)
                {
                    key = keyStore.CheckLicense();
                    // Only keys beginning with 'w' or 'e' become the returned message; any other
                    // non-null key is dropped and the method still returns null.
                    if (key != null && (key[0] == 'w' || key[0] == 'e'))
                    {
                        text = key;
                    }
                }
            }
            else if (expirationDate != DateTime.MinValue && !cv2.g && text == null)
            {
                // When the host is not interactive the question is skipped and the branch proceeds
                // as if the user had answered Yes.
                if (!AppHost.ActionRunner.IsInteractive || ErrorReporter.AskYesNo(AddIn.SecondaryCheckValue))
                {
                    // Any non-null text returned here is shown at once. The days value is added to
                    // the current time and the resulting date is passed on after the follow-up
                    // call.
                    TelemetryEvents.q.o(out key, out days, null);
                    if (key != null)
                    {
                        MessageDisplay.ShowMessage(key);
                    }
                    TelemetryEvents.q.h(null);
                    cv2.c(DateTime.Now.AddDays(days));
                }
            }
        }
        return text;
    }

    public GardaTec.IGenericIDEWithGUI IdeGuiService
    {
        get
        {
            return this.guiHost;
        }
    }

    /// <summary>
    /// Step order matters here. CheckActivation runs first, but its message is only shown after the
    /// package's documents, language services and fonts are set up. guiHost is assigned before the
    /// AI engine is built because IdeGuiService returns it. An exception thrown before the AI
    /// section aborts construction; the VAX and AI sections catch their own failures.
    /// </summary>
    public AddIn(EnvDTE.DTE dte, VisualGDBPackageCommon package, ProjectWizardComponent globalComponent) : base(dte, package)
    {
        this.toolItems = new List<ControllerBase>();
        this.projectLoadHandler = new BuildLogManager();
        string activationKey = this.CheckActivation();
        AppHost.Initialize(null, null, null);
        ProjectFileHelper.PreloadSerializationTypes();
        int vsMajorVersion;
        // TryParse leaves vsMajorVersion at 0 when the text is not an integer, and 0 later keeps
        // the Android path setup from running.
        int.TryParse(KeyValueSplitter.GetPrefix(this.Dte.Version, '.', null), out vsMajorVersion);
        // Construction stops here with an exception if the build manager service is unavailable.
        IVsSolutionBuildManager buildManager = package.GetService<SVsSolutionBuildManager, IVsSolutionBuildManager>() ?? throw new Exception("Could not get solution build manager");
        this.buildManagerHook = new BuildManagerHook(buildManager, this);
        // Every finished build empties the build log manager's state.
        base.Package.ProjectLoadMonitor.BuildFinished += new Action(this.projectLoadHandler.ClearAll);
        this.ConsoleFocusService = new DebugIntegration(package, this, globalComponent);
        this.solutionEventSink = new ProjectContextTracker(this);
        this.sessionMonitor = new ShortcutCommandProvider(this.solutionEventSink, this);
        CommandContext.HostName = "VisualGDB";
        // Registered before the later steps can ask for the redirected assemblies.
        AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(this.ResolveProfilerAssembly);
        ((FieldInfo)typeof(CommandResult).Assembly.GetType("b7", false).GetMember("a", BindingFlags.Static | BindingFlags.NonPublic)[0]).SetValue(null, typeof(lf2).GetType().Name);
        using (Control control = new Control())
        {
            // Creating a WinForms control on this thread installs a
            // WindowsFormsSynchronizationContext as current. The constructor must therefore run on
            // the GUI thread, and it throws if no context results.
            control.CreateControl();
            this.guiSyncContext = SynchronizationContext.Current;
            if (this.guiSyncContext == null)
            {
                throw new Exception("Cannot get synchronization context of the GUI thread");
            }
        }
        this.guiDispatcher = new ActivationService(guiSyncContext);
        // On .NET Framework 4 or later Environment.Version.Major is 4, so the variable is set only
        // under an older runtime.
        if (Environment.Version.Major < 4)
        {
            Environment.SetEnvironmentVariable("VISUALGDB_PRE_DOTNET4", "1");
        }
        if (AppHost.ActionRunner.Settings.Common.Other.DeadlockCheckTimeout != 0)
        {
            this.deadlockWatchdog = new DeadlockWatchdog();
        }
        // Any exception from the registry access or the VAX workaround is swallowed, so this
        // section can never stop construction.
        try
        {
            Microsoft.Win32.RegistryKey registryKey = AppHost.OpenRegistryKey(writable: true);
            AppHost.OpenRegistryKey(true)?.SetValue("Loaded", 1);
            // The workaround is installed unless DisableVAXWorkarounds is a nonzero integer. A
            // missing key, a missing value or a non-integer value all lead to installation.
            if (registryKey == null || !(registryKey.GetValue("DisableVAXWorkarounds") is int) || (int)registryKey.GetValue("DisableVAXWorkarounds") == 0)
            {
                string text = VaxWorkarounds.GetInstance().Install(this.Dte, Dte.MainWindow.HWnd);
                // A non-null return is error text, shown to the user; null means success.
                if (text != null)
                {
                    ErrorReporter.ShowError("Failed to install a workaround for VAX compatibility issues: " + text);
                }
            }
        }
        catch
        {
        }
        this.ValidateEnvironment();
        AppHost.ActionRunner.Settings.UpdateVSEnvironment();
        // The setting is read by field name through reflection and unboxed to int, so that field
        // must exist and hold an int.
        ResponseSession.BreakInDelayMs = (int)AppHost.ActionRunner.Settings.Common.Debug.GetType().GetField("MinimalPauseBetweenResumeAndBreakIn").GetValue(AppHost.ActionRunner.Settings.Common.Debug);
        // Runs only when the launch patcher setting is enabled and a DTE is present; the static
        // flag keeps it to once per process.
        if (!AddIn.launchPatcherInstalled && this.Dte != null && AppHost.ActionRunner.Settings.Common.Debug.EnableLaunchPatcher)
        {
            this.RegisterVisualGDBDebugEngine();
            AddIn.launchPatcherInstalled = true;
        }
        this.commandHandlers = new CommandHandlers(this);
        base.Package.DocumentManager.Initialize();
        base.Package.RegisterLanguageServices(dte);
        base.Package.CheckoutFeaturesAndShowWelcomeMessages();
        // The timing measurement ends when the using block disposes it.
        using (Diagnostics2.Log.Measure("Checking fonts/colors", -1))
        {
            base.Package.EnsureAllFontsAndColorsItemsExist(this.Dte);
        }
        if (AddIn.fontColorsDirty)
        {
            AddIn.fontColorsDirty = false;
            // Skipped without error when no C++ language service instance is returned.
            base.Package.GetCppLanguageServiceInstance()?.InvalidateProjectConfiguration(null);
        }
        if (activationKey != null)
        {
            // Shows the key text that CheckActivation returned, now that the package has been
            // initialized.
            MessageDisplay.ShowMessage(activationKey);
        }
        VisualGDBSettings visualGDBSettings = AppHost.ActionRunner.Settings;
        if (visualGDBSettings.Common.Build.EnableInlineBuilder)
        {
            try
            {
                // A failure to create the inline builder is reported rather than thrown, and
                // WindowHost stays null.
                this.WindowHost = new InlineBuilder();
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportException(ex);
            }
        }
        if (visualGDBSettings.Common.Output.EnableVerboseOutput)
        {
            Diagnostics4.EnableVerboseOutput(true, true);
        }
        if (!visualGDBSettings.Common.Files.BackupMakefiles)
        {
            Diagnostics4.EnableMakefileBackups(false, true);
        }
        // This step runs only when Android is enabled and the major version parsed above is 14 or higher.
        if (AddIn.AssumeAndroidIsEnabled && vsMajorVersion >= 14)
        {
            // Relies on the settings read just above, so it must stay after them.
            this.SetupAndroidPaths(visualGDBSettings);
        }
        this.toolCommands = new ToolCommandSet(this);
        // Must come before the AI engine is built, because IdeGuiService returns this field and is
        // passed to AIEngine.
        this.guiHost = new GuiHostImpl(Dte2, Package, new VisualGDBServices(Package));
        // Later startup project changes reach HandleProjectChange through this event;
        // OnCommandsReady makes the first call itself.
        Package.CommandManager.StartupProjectChanged += new Action<MenuCommandManager.StartupProjectInfo>(this.HandleProjectChange);
        if (pe3.l() && pe3.c() && AppHost.ActionRunner.IsInteractive)
        {
            pe3.j();
        }
        // A failure at any step below is reported and construction continues, so aiHost or
        // aiEngine can be null afterwards.
        try
        {
            this.aiHost = new CppBuildErrorTracker(package, this);
            // The engine's data folder is the same directory that LoadServiceProfiles searches for
            // its ServiceProfiles subfolder.
            this.aiEngine = new AIEngine(Path.Combine(AppHost.DataDirectory, "AIEngine"), null, this.IdeGuiService) { ErrorSetProvider = this.aiHost, ToolWindowRoot = new AIToolWindowHost(this) };
            this.aiEngine.Providers.Register(new EvaluationProvider());
            AddIn.LoadServiceProfiles(this.aiEngine.Providers, Path.Combine(AppHost.DataDirectory, "AIEngine"));
            Package.ProjectLoadMonitor.BuildFinished += new Action(aiEngine.m1);
        }
        catch (Exception ex2)
        {
            ErrorReporter.ReportException("Failed to initialize the AI engine: {0}", ex2);
        }
    }

    /// <summary>
    /// Registers one chat provider per *.aiservice file in the ServiceProfiles subfolder. If that
    /// folder is missing, GetFiles throws, and the exception surfaces in the constructor as an AI
    /// engine failure. Any exception while loading a single file is swallowed, so a broken profile
    /// only skips that file.
    /// </summary>
    private static void LoadServiceProfiles(ObroVex.Engine.ChatProviderRegistry providers, string directory)
    {
        string[] files = Directory.GetFiles(Path.Combine(directory, "ServiceProfiles"), "*.aiservice");
        foreach (string text in files)
        {
            try
            {
                AIServiceClientProfile aIServiceClientProfile = XmlTools.LoadObject<AIServiceClientProfile>(text);
                // Inherit names a sibling file without its extension. For example, Inherit =
                // "Base" loads ServiceProfiles\Base.aiservice and imports it into this profile.
                // Only that one base file is read here; its own Inherit value is not followed by
                // this method.
                if (aIServiceClientProfile.Inherit != null)
                {
                    AIServiceClientProfile obj = XmlTools.LoadObject<AIServiceClientProfile>(Path.Combine(Path.GetDirectoryName(text), aIServiceClientProfile.Inherit + ".aiservice"));
                    aIServiceClientProfile.ImportBaseProfile(obj);
                }
                providers.Register(new ProfileChatProvider(aIServiceClientProfile));
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Must be called once commands are registered, after construction. It creates the tool
    /// windows, then applies the current startup project through the same handler the
    /// StartupProjectChanged event uses.
    /// </summary>
    public void OnCommandsReady()
    {
        this.InitializeToolWindows(base.Package);
        this.HandleProjectChange(base.Package.CommandManager.CurrentStartupProject);
    }

    /// <summary>
    /// Handles AppDomain.AssemblyResolve. Names beginning with "LanlaLix," or
    /// "VisualGDBProjectHelpers," resolve to the assembly containing AboutWindow. The comma means
    /// only that exact simple name matches, so "VisualGDBProjectHelpersX, Version=…" does not.
    /// Returning null leaves other names unresolved by this handler.
    /// </summary>
    private System.Reflection.Assembly ResolveProfilerAssembly(object sender, ResolveEventArgs args)
    {
        if (args.Name?.StartsWith("LanlaLix,") == true || args.Name?.StartsWith("VisualGDBProjectHelpers,") == true)
        {
            return typeof(VisualGDB.WPF.AboutWindow).Assembly;
        }
        return null;
    }
}
