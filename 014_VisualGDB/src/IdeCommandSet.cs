using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;

internal partial class IdeCommandSet : CommandBase, IDisposable
{
    private static bool languageServicesStale;
    private IdeCommandSet.ConsoleWindowSet packageEventSink;
    private ToolWindowBinding2<VisualGDB.GUI.Portable.ToolWindows.CombinedOutputToolControl.ControllerImpl, VisualGDB.VSPackage.CombinedConsoleToolWindow, VisualGDB.GUI.Portable.ToolWindows.ConsoleActivationReason> combinedConsoleWindow;
    internal ToolWindowBinding2<VisualGDB.GUI.Portable.Debugging.GDBSessionToolControl.ModelImpl, VisualGDB.VSPackage.GDBSessionToolWindow, VisualGDB.GUI.Portable.Debugging.GDBSessionActivationReason> gdbSessionWindow;
    internal ToolWindowHost<SshChannelControl, VisualGDB.VSPackage.SSHChannelToolWindow, VisualGDB.Add_In.SSHConsoleActivationReason> sshChannelWindow;
    private ToolWindowHost<VisualGDB.Add_In.Tool_Windows.WPF.DiagnosticsToolControl, VisualGDB.VSPackage.DiagnosticsToolWindow, ToolWindowActivationReason> diagnosticsWindow;
    internal ToolWindowBinding2<VisualGDB.GUI.Portable.Embedded.PeripheralRegisters.HardwareRegistersToolControl.ControllerImpl, VisualGDB.VSPackage.EmbeddedRegistersToolWindow, VisualGDB.GUI.Portable.Embedded.PeripheralRegisters.HardwareRegistersActivationReason> embeddedRegistersWindow;
    private ToolWindowHost<LogCatWindowBinding, VisualGDB.VSPackage.LogCatToolWindow, ToolWindowActivationReason> logCatWindow;
    private ToolWindowHost<AndroidFilesWindowBinding, VisualGDB.VSPackage.AndroidFileManagerToolWindow, ToolWindowActivationReason> androidFilesWindow;
    internal ToolWindowBinding2<GardaTec.Terminal.LowLevel.LowLevelTerminalToolControl.ModelImpl, VisualGDB.VSPackage.RawTerminalToolWindow, GardaTec.Terminal.LowLevel.RawTerminalActivationReason> rawTerminalWindow;
    internal ToolWindowHost<VisualGDB.Add_In.Tool_Windows.WPF.MemoryExplorerToolControl, VisualGDB.VSPackage.MemoryExplorerToolWindow, VisualGDB.Add_In.Tool_Windows.WPF.MemoryExplorerActivationReason> memoryExplorerWindow;
    private ToolWindowHost<ProfilerWindowBinding, VisualGDB.VSPackage.ProfilerToolWindow, VisualGDB.Add_In.Tool_Windows.ProfilerActivationReason> profilerWindow;
    internal ToolWindowHost<VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.RealTimeWatchToolControl, VisualGDB.VSPackage.RealTimeWatchToolWindow, VisualGDB.GUI.AdvancedAnalysis.GUI.RealTimeWatchActivationReason> realTimeWatchWindow;
    private ToolWindowHost<VisualGDB.WPF.IntegrationTests.IntegrationTestStatusToolControl, VisualGDB.VSPackage.EmbeddedIntegrationTestToolWindow, VisualGDB.WPF.IntegrationTests.IntegrationTestActivationReason> integrationTestWindow;
    internal ToolWindowHost<VisualGDB.Add_In.Tool_Windows.WPF.ChronometerToolControl, VisualGDB.VSPackage.ChronometerToolWindow, VisualGDB.Add_In.Tool_Windows.WPF.ChronometerActivationReason> chronometerWindow;
    internal ToolWindowHost<VisualGDB.Add_In.Tool_Windows.WPF.CoverageReportsToolControl, VisualGDB.VSPackage.CodeCoverageToolWindow, VisualGDB.Add_In.Tool_Windows.WPF.CodeCoverageActivationReason> codeCoverageWindow;
    internal ToolWindowHost<VisualGDB.Add_In.Tool_Windows.WPF.LiveTracingToolControl, VisualGDB.VSPackage.LiveTracingToolWindow, VisualGDB.GUI.Portable.Analysis.HardwareTracingActivationReason> liveTracingWindow;
    internal ToolWindowHost<VisualGDB.Add_In.Tool_Windows.WPF.CMakeDebugToolControl, VisualGDB.VSPackage.CMakeDebuggerToolWindow, VisualGDB.Add_In.Tool_Windows.WPF.CMakeDebuggerActivationReason> cmakeDebuggerWindow;
    internal ToolWindowBinding2<VisualGDB.GUI.Portable.ToolWindows.XSCTSessionToolControl.ControllerImpl, VisualGDB.VSPackage.XSCTSessionToolWindow, ToolWindowActivationReason> xsctSessionWindow;
    internal ToolWindowHost<VisualGDB.Integration.RaspberryPi.GUI.RaspberryPi.PIO.PIODebuggerToolControl, VisualGDB.VSPackage.PIODebuggerToolWindow, VisualGDB.Integration.RaspberryPi.GUI.RaspberryPi.PIO.PIODebuggerActivationReason> pioDebuggerWindow;
    internal ToolWindowHost<VisualGDB.Add_In.Tool_Windows.WPF.ProjectReportsToolControl, VisualGDB.VSPackage.ProfilingReportsToolWindow, VisualGDB.Add_In.Tool_Windows.WPF.ProjectReportsActivationReason> profilingReportsWindow;
    internal ToolWindowHost<VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch.VisualWatchToolControl, VisualGDB.VSPackage.VisualWatchToolWindow, VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch.VisualWatchActivationReason> visualWatchWindow;
    internal ToolWindowHost<VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch.LiveWatchToolControl, VisualGDB.VSPackage.LiveWatchToolWindow, VisualGDB.GUI.AdvancedAnalysis.LiveWatch.LiveWatchActivationReason> liveWatchWindow;
    internal ToolWindowHost<VisualGDB.Add_In.Tool_Windows.WPF.AdvancedBuildLogToolControl, VisualGDB.VSPackage.AdvancedBuildLogToolWindow, ToolWindowActivationReason> advancedBuildLogWindow;
    internal ToolWindowHost<VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer.CodeExplorerToolControl, VisualGDB.VSPackage.CodeExplorerToolWindow, VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer.CodeExplorerActivationReason> codeExplorerWindow;
    private ToolWindowHost<VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer.CodeExplorerDetailsToolControl, VisualGDB.VSPackage.CodeExplorerDetailsToolWindow, ToolWindowActivationReason> codeExplorerDetailsWindow;
    private ToolWindowHost<VisualGDB.Add_In.Tool_Windows.WPF.ClangIntellISenseDiagnosticsToolControl, VisualGDB.VSPackage.CppEngineStatusToolWindow, ToolWindowActivationReason> cppEngineStatusWindow;
    internal ToolWindowBinding2<GardaTec.Search.SymbolResultsToolWindow.ModelImpl, VisualGDB.VSPackage.FindSymbolResultsToolWindow, FindSymbolResultsBinding.ActivationReason> findSymbolResultsWindow;
    private ToolWindowHost<PreprocessorLensBinding, VisualGDB.VSPackage.PreprocessorLensToolWindow, ToolWindowActivationReason> preprocessorLensWindow;
    internal ToolWindowHost<VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls.TracePointsToolControl, VisualGDB.VSPackage.TracepointListWindow, VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls.SoftwareTracingActivationReason> tracepointListWindow;
    internal ToolWindowHost<VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls.TraceDataToolControl, VisualGDB.VSPackage.TraceDataWindow, VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls.SoftwareTracingActivationReason> traceDataWindow;
    internal ToolWindowBinding2<GardaTec.Terminal.SmartTerminalToolWindow.ModelImpl, VisualGDB.VSPackage.SmartTerminalToolWindowObject, ToolWindowActivationReason> smartTerminalWindow;
    internal ToolWindowBinding2<ObroVex.GUI.ToolWindows.AdvancedLinearSessionWindow.ModelImpl, VisualGDB.VSPackage.AISessionToolWindowObject, ToolWindowActivationReason> aiSessionWindow;
    internal ToolWindowBinding2<ObroVex.GUI.ToolWindows.ContextFineTuningWindow.ModelImpl, VisualGDB.VSPackage.AIContextToolWindowObject, ToolWindowActivationReason> aiContextWindow;
    internal ToolWindowBinding2<ObroVex.GUI.ToolWindows.AIDiagnosticsToolWindow.ViewModel, VisualGDB.VSPackage.AIDiagnosticsToolWindowObject, ToolWindowActivationReason> aiDiagnosticsWindow;
    private List<ISessionListener> registeredCommands = new List<ISessionListener>();
    private BuildTracker buildTracker;
    private System.Threading.SynchronizationContext guiSyncContext;
    private IdeCommandSet.SolutionBuildManagerBinding solutionBuildManagerBinding;
    public readonly ProjectLoadNotifier ProjectLoadNotifier = new ProjectLoadNotifier();
    public readonly DebuggerBridge CommandRouter;
    public readonly SolutionProjectTracker DebugSessionHub;
    private readonly SessionMonitor sessionMonitor;
    internal readonly IdeCommandSet.EventBridge2 EventBridge;
    public readonly BreakpointManager GuiHost;
    private IdeCommandSet.GenericIdeGuiAdapter ideGuiBinding;
    internal readonly ThreadMarshaller threadMarshaller;
    private static bool debuggerPatcherInstalled;
    private InlineBuilder inlineBuilder;
    private SettingsCache settingsCache;
    private CommandRegistry commandRegistry;
    private int pendingCount;
    private IdeCommandSet.DocumentEventWatcher documentEvents;
    internal IdeCommandSet.AddLiveVariableCmd addLiveVariableCommand;
    internal IdeCommandSet.AddVisualWatch addVisualWatchCommand;
    internal IdeCommandSet.StepOverInterrupts stepOverInterruptsCommand;
    internal IdeCommandSet.RestartEmbeddedDevice restartDeviceCommand;
    private readonly DeadlockMonitor deadlockDetector;
    private int retryCount;
    internal int activeOperationCount;

    public EnvDTE.DTE Dte2 { get { return Dte; } }

    public static void MarkLanguageServicesStale()
    {
        languageServicesStale = true;
    }

    internal IEnumerable<ISessionListener> Commands => registeredCommands;

    private static string LicenseCheckValue => "Thank you for updating VisualGDB. Do you want to activate this new version now?";

    private static string TrialCheckValue => "Your VisualGDB trial key is invalid. Do you want to repair it?";

    private string ReadActivationKey()
    {
        string activationKey = null;
        var keyReader = new ActivationKeyReader();
        DateTime trialExpiration = LicenseState.GetTrialExpiration();
        string settingsKeyPath = "SOFTWARE\\Dravidor\\VisualGDB\\Settings";
        // A missing settings key or a missing or non-integer FloatingMode value reads as 0, which
        // counts as non-floating and lets the activation checks below run.
        int floatingMode = (Registry.CurrentUser.OpenSubKey(settingsKeyPath)?.GetValue("FloatingMode") as int?).GetValueOrDefault();
        // Activation prompts are skipped entirely when the edition is restricted, a key is already
        // stored, or floating mode is set; in those cases the method returns null.
        if (!ProductEdition.Default.IsRestricted() && !KeyStorage.Instance.HasKey() && floatingMode == 0)
        {
            string key;
            int trialDays;
            if (LicenseState.IsUpdateActivationPending())
            {
                string settingsDirectory = ExtensionHost.GetSettingsDirectory();
                bool readKey = true;
                // Any failure while checking silent mode, the settings file or the dialog is
                // swallowed and leaves readKey true, so the key is still read.
                try
                {
                    // The user is asked only in interactive, non-automation sessions where an
                    // activation.key file already exists in the settings directory; declining
                    // skips the read.
                    if (!ExtensionHost.ServiceLocator.IsSilentMode() && !ExtensionHost.ServiceLocator.IsAutomationMode() && System.IO.File.Exists(System.IO.Path.Combine(settingsDirectory, "activation.key")) && !Dialogs2.AskYesNo(LicenseCheckValue))
                        readKey = false;
                }
                catch
                {
                }

                if (readKey)
                {
                    key = keyReader.ReadKey();
                    // A null key, or one whose first character is not one of these two letters, is
                    // dropped and the method returns null.
                    if (key != null && (key[0] == 'w' || key[0] == 'e'))
                        activationKey = key;
                }
            }
            else if (trialExpiration != DateTime.MinValue && !LicenseState.TrialKeyRepaired && activationKey == null)
            {
                // Silent mode repairs without asking, so unattended starts never block on a
                // dialog.
                if (ExtensionHost.ServiceLocator.IsSilentMode() || Dialogs2.AskYesNo(TrialCheckValue))
                {
                    KeyStorage.Instance.GenerateTrialKey(out key, out trialDays, null);
                    if (key != null)
                        ActivationKeyInstaller.Install(key);
                    // The raw key is cleared after generation; the new expiration is the current
                    // local time plus the number of trial days that was returned.
                    KeyStorage.Instance.SetRawKey(null);
                    LicenseState.SetTrialExpiration(DateTime.Now.AddDays(trialDays));
                }
            }
        }

        return activationKey;
    }

    public GardaTec.IGenericIDEWithGUI GenericIDE { get { return ideGuiBinding; } }

    public IdeCommandSet(EnvDTE.DTE ide, VisualGDB.VSPackage.VisualGDBPackageCommon package, AddInServiceBase addInServices)
        : base(ide, package)
    {
        // The key is read before any other start-up work, but it is installed only near the end of
        // the constructor, after settings, language services and fonts are set up.
        string activationKey = ReadActivationKey();
        PortableGuiInitializer.Initialize();
        SettingsLoader.Load();
        int visualStudioVersion;
        // The major version is the text before the first dot of Dte.Version; if parsing fails it
        // stays 0, so the version-14 check later is false.
        int.TryParse(TracePathParser.TakeUntil(Dte.Version, '.', null), out visualStudioVersion);

        // Start-up cannot continue without the solution build manager, so a missing service aborts
        // construction with an exception.
        var configurationManager = package.GetService<Microsoft.VisualStudio.Shell.Interop.SVsSolutionBuildManager, Microsoft.VisualStudio.Shell.Interop.IVsSolutionBuildManager>() ?? throw new Exception("Could not get solution build manager");
        solutionBuildManagerBinding = new IdeCommandSet.SolutionBuildManagerBinding(configurationManager, this);
        PackageCommon.ProjectLoadMonitor.Changed += ProjectLoadNotifier.OnAnyProjectChanged;
        CommandRouter = new DebuggerBridge(package, this, addInServices);
        DebugSessionHub = new SolutionProjectTracker(this);
        sessionMonitor = new SessionMonitor(DebugSessionHub, this);

        SessionContext.DefaultApplicationName = "VisualGDB";
        AppDomain.CurrentDomain.AssemblyResolve += ResolveProfilerAssembly;

        var debuggerAssembly = typeof(DebugSession).Assembly;
        var hiddenType = debuggerAssembly.GetType("b7", false);
        var assemblyField = hiddenType.GetMember("a", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)[0] as System.Reflection.FieldInfo;
        assemblyField.SetValue(null, typeof(ProductEdition).GetType().Name);
        // Creating a throwaway control on the calling thread makes Windows Forms install its
        // synchronization context there, so the context captured next belongs to the GUI thread;
        // without it Current can still be null and the constructor throws.
        using (var dummy = new System.Windows.Forms.Control())
        {
            dummy.CreateControl();    //Force creation of the SynchronizationContext if it hasn't been created yet
            guiSyncContext = System.Threading.SynchronizationContext.Current;
            if (guiSyncContext == null)
                throw new Exception("Cannot get synchronization context of the GUI thread");
        }

        // Built only after the GUI context is known, so any marshalling through it reaches the
        // thread that created the control above.
        threadMarshaller = new ThreadMarshaller(guiSyncContext);

        if (Environment.Version.Major < 4)
            Environment.SetEnvironmentVariable("VISUALGDB_PRE_DOTNET4", "1");

        // A timeout of 0 disables deadlock monitoring, and the field is then left null.
        if (ExtensionHost.ServiceLocator.GetSettings().Common.Other.DeadlockCheckTimeout != 0)
            deadlockDetector = new DeadlockMonitor();

        // Failures while reading the registry or installing the compatibility workaround are
        // ignored so they never stop the package from loading.
        try
        {
            var rk = ExtensionHost.OpenVisualGDBRegistryKey(true);
            ExtensionHost.OpenVisualGDBRegistrySubKey(null, true)?.SetValue("Loaded", 1);
            // Workarounds stay on unless DisableVAXWorkarounds exists as a non-zero integer; a
            // missing value or a value of another type keeps them enabled.
            bool disableVAXWorkarounds = rk?.GetValue("DisableVAXWorkarounds") is int vaxFlag && vaxFlag != 0;
            if (!disableVAXWorkarounds)
            {
                string error = VaxWorkarounds.Instance.Install(Dte, (IntPtr)Dte.MainWindow.HWnd);
                if (error != null)
                    Dialogs2.ShowWarning("Failed to install a workaround for VAX compatibility issues: " + error);
            }
        }
        catch
        {
        }

        InitializeGUIComponents2();

        ExtensionHost.ServiceLocator.GetSettings().UpdateVSEnvironment();
        var debugSettings = ExtensionHost.ServiceLocator.GetSettings().Common.Debug;
        GdbCommandScope.MinimalPauseBetweenResumeAndBreakIn = (int)debugSettings.GetType().GetField("MinimalPauseBetweenResumeAndBreakIn").GetValue(debugSettings);

        // The static flag makes the launch patcher install once per process, even if several
        // instances of this class are constructed.
        if (!debuggerPatcherInstalled && Dte != null && ExtensionHost.ServiceLocator.GetSettings().Common.Debug.EnableLaunchPatcher)
        {
            InstallLaunchPatcher();
            debuggerPatcherInstalled = true;
        }

        documentEvents = new IdeCommandSet.DocumentEventWatcher(this);
        PackageCommon.DocumentManager.Initialize();
        PackageCommon.RegisterLanguageServices(ide);
        PackageCommon.CheckoutFeaturesAndShowWelcomeMessages();
        using (Diagnostics2.Log.Measure("Checking fonts/colors", -1))
        {
            PackageCommon.EnsureAllFontsAndColorsItemsExist(Dte);
        }

        // The flag is static and is cleared before the call, so a request made through
        // MarkLanguageServicesStale triggers at most one invalidation.
        if (languageServicesStale)
        {
            languageServicesStale = false;
            PackageCommon.GetCppLanguageServiceInstance()?.InvalidateProjectConfiguration(null);
        }

        if (activationKey != null)
            ActivationKeyInstaller.Install(activationKey);

        var settings = ExtensionHost.ServiceLocator.GetSettings();
        // A failure to create the inline builder is logged and leaves the field null instead of
        // aborting start-up.
        if (settings.Common.Build.EnableInlineBuilder)
        {
            try
            {
                inlineBuilder = new InlineBuilder();
            }
            catch (Exception ex)
            {
                Dialogs2.LogException(ex);
            }
        }

        if (settings.Common.Output.EnableVerboseOutput)
            Diagnostics4.EnableVerboseOutput(true, true);
        if (!settings.Common.Files.BackupMakefiles)
            Diagnostics4.EnableMakefileBackups(false, true);

        // Applied only when a VC project engine is present and the editor's major version is 14 or
        // higher.
        if (HasVcProjectEngine && visualStudioVersion >= 14)
            ApplyVcProjectWorkarounds(settings);

        EventBridge = new IdeCommandSet.EventBridge2(this);
        ideGuiBinding = new IdeCommandSet.GenericIdeGuiAdapter(Dte2, PackageCommon, new PackageServiceProvider(PackageCommon));
        // Subscribed after the GUI adapter is built; InitializeCommandHandlers also replays the
        // last build event so the startup project is updated without waiting for the next build.
        PackageCommon.CommandManager.BuildFinished += UpdateStartupProject;

        if (TrialCampaign.IsTrial() && TrialCampaign.IsTrialOneDay() && !ExtensionHost.ServiceLocator.IsSilentMode())
            TrialCampaign.ShowTrialCampaign();
    }

    /// <summary>
    /// Every *.aiservice file under prefix\ServiceProfiles is registered. A profile that names
    /// Inherit first imports the profile with that name and the same extension from the same
    /// folder. A file that fails to load, or whose base fails to load, is skipped silently. A
    /// missing directory makes GetFiles throw outside the try.
    /// </summary>
    static void LoadServiceProfiles(ServiceProfileRegistry registry, string prefix)
    {
        foreach (var file in System.IO.Directory.GetFiles(System.IO.Path.Combine(prefix, "ServiceProfiles"), "*.aiservice"))
        {
            try
            {
                var service = BSPEngine.XmlTools.LoadObject<CommonAIClients.AIServiceClientProfile>(file);
                if (service.Inherit != null)
                {
                    var baseService = BSPEngine.XmlTools.LoadObject<CommonAIClients.AIServiceClientProfile>(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(file), service.Inherit + ".aiservice"));
                    service.ImportBaseProfile(baseService);
                }

                registry.Register(new ServiceProfileClient(service));
            }
            catch
            {
            }
        }
    }

    public void InitializeCommandHandlers()
    {
        RegisterCommands(PackageCommon);
        UpdateStartupProject(PackageCommon.CommandManager.LastBuildEvent);
    }

    /// <summary>
    /// Requests for either of these two assembly names are answered with the assembly that holds
    /// AboutWindow. Any other name returns null so that the remaining resolvers or the default
    /// lookup can handle it.
    /// </summary>
    System.Reflection.Assembly ResolveProfilerAssembly(object sender, ResolveEventArgs args)
    {
        // Matching on the name followed by a comma accepts any version, culture or key token, but
        // never a different name that only shares the prefix.
        if (args.Name?.StartsWith("LanlaLix,") == true || args.Name?.StartsWith("VisualGDBProjectHelpers,") == true)
            return typeof(VisualGDB.WPF.AboutWindow).Assembly;

        return null;
    }
}
