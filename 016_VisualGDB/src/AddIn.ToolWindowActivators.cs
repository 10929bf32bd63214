/*
 * Connects Visual Studio projects and debug sessions to the add-in's tool windows.
 * ProjectEnumerator is a resumable iterator that yields the projects a given project depends on,
 * read either from the solution's build dependencies or from its VSLangProj references.
 * ProjectConfigurationAccessor resolves one named VC configuration lazily and looks it up again
 * after the project reloads. ToolWindowActivators holds callbacks that decide, per window, whether
 * a starting session should open, refresh or disable it. The small classes at the end each carry
 * one value into a callback that a window calls when it activates.
 */
using CppLanguageService;
using CppProjectEngine.CodeExplorer;
using CppProjectEngine.CodeJumps;
using CppProjectEngine.GUI.Legacy;
using CppProjectEngine.Settings;
using EnvDTE;
using MeldeTia.Tools;
using GardaTec.Terminal.LowLevel;
using ZalmeZa.Commands;
using ZalmeZa.Terminal.LowLevel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using VisualGDB;
using VisualGDB.Add_In;
using VisualGDB.Add_In.Tool_Windows;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.GUI.AdvancedAnalysis.GUI;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch;
using VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch;
using VisualGDB.GUI.Portable.Analysis;
using VisualGDB.GUI.Portable.Debugging;
using VisualGDB.GUI.Portable.Embedded.PeripheralRegisters;
using VisualGDB.GUI.Portable.ToolWindows;
using VisualGDB.Integration.RaspberryPi.GUI.RaspberryPi.PIO;
using VisualGDB.Integration.RaspberryPi.Subsystems;
using VisualGDB.Interfaces.Plugins;
using VisualGDB.WPF.Adornments;
using VisualGDB.WPF.IntegrationTests;
using VisualTTY.DeviceTerminal;

internal partial class AddIn : StartupProjectController, IDisposable
{
    public partial class EnvProjectWrapper
    {
        private sealed partial class ProjectEnumerator : IEnumerable<IProjectInfo>, IEnumerator<IProjectInfo>
        {
            /// <summary>
            /// Iterator state: -2 lets GetEnumerator reuse this instance, 0 means ready to start,
            /// -1 means running or finished, -3 and -4 mean walking the project list or the
            /// references, and 1 and 2 mean suspended just after yielding from one of them.
            /// </summary>
            int referenceIndex;
            IProjectInfo current;
            /// <summary>
            /// Thread that created the instance; GetEnumerator returns this same object only when
            /// it is called on this thread, and a new one otherwise.
            /// </summary>
            readonly int managedThreadId;
            /// <summary>
            /// GetEnumerator copies IncludeAll into this field; when it is true, MoveNext lists
            /// solution build dependencies, and when it is false, VSLangProj references.
            /// </summary>
            bool disposed;
            /// <summary>
            /// Only GetEnumerator reads this, copying it into the enumerator it returns, so it must
            /// be set before enumeration starts.
            /// </summary>
            public bool IncludeAll;
            EnvProjectWrapper owner;
            /// <summary>
            /// Walks the dependency list that is built up front, in states -3 and 1; it is reset to
            /// default once exhausted.
            /// </summary>
            List<IProjectInfo>.Enumerator listEnumerator;
            /// <summary>
            /// Walks VSProject.References in states -4 and 2; it is set to null once exhausted.
            /// </summary>
            IEnumerator enumerator;

            public ProjectEnumerator(int state)
            {
                referenceIndex = state;
                managedThreadId = Environment.CurrentManagedThreadId;
            }

            /// <summary>
            /// Releases the enumerator of the source that the state is walking: the project list
            /// (-3, or 1 after yielding from it) or the VSLangProj references (-4, or 2).
            /// </summary>
            void IDisposable.Dispose()
            {
                switch (referenceIndex)
                {
                    case -3:
                    case 1:
                        DisposeProjectsEnumerator();
                        break;
                    case -4:
                    case 2:
                        DisposeReferencesEnumerator();
                        break;
                }
            }

            /// <summary>
            /// Each call resumes from referenceIndex: 0 chooses the source, 1 and 2 resume the
            /// matching walk, and any other value ends enumeration. completedNormally stays false
            /// only when an exception escapes, and then the finally block disposes whichever inner
            /// enumerator is open.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                bool completedNormally = false;
                try
                {
                    switch (referenceIndex)
                    {
                        case 0:
                            // The state is marked running before any work, so if setup throws,
                            // later calls fall into the default case and return false.
                            referenceIndex = -1;
                            if (disposed)
                            {
                                // Every dependency is gathered before the first yield. Failures
                                // are logged and skipped at three levels: the whole query, one
                                // dependency entry, and one project. A bad entry therefore loses
                                // only its own projects, and whatever was collected is still
                                // yielded.
                                var projects = new List<IProjectInfo>();

                                try
                                {
                                    var dependencies = owner.Project2.DTE.Solution.SolutionBuild.BuildDependencies;
                                    var fileName = owner.Project2.FullName;
                                    foreach (BuildDependency dependency in dependencies)
                                    {
                                        // Only the build-dependency entry for this project is
                                        // used, matched by comparing its file name with the
                                        // owner's full name; its RequiredProjects are the projects
                                        // it depends on.
                                        if (dependency.Project == null || dependency.Project.FileName != fileName)
                                            continue;
                                        try
                                        {
                                            foreach (Project project in (object[])dependency.RequiredProjects)
                                            {
                                                try
                                                {
                                                    // Projects in this branch are wrapped through
                                                    // WrapProject with true, while the references branch
                                                    // below builds EnvProjectWrapper directly.
                                                    projects.Add(owner.addIn.WrapProject(project, true));
                                                }
                                                catch (Exception ex)
                                                {
                                                    Diagnostics2.Log.Error(ex, "Failed to query project settings file location for a referenced project");
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Diagnostics2.Log.Error(ex, "Failed to query project references");
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Diagnostics2.Log.Error(ex, "Failed to enumerate referenced projects");
                                }

                                listEnumerator = projects.GetEnumerator();
                                referenceIndex = -3;
                            }
                            else
                            {
                                // If the project's automation object is not a VSProject, it has no
                                // reference list and the enumeration ends empty.
                                var vsProject = owner.Project2.Object as VSLangProj.VSProject;
                                if (vsProject == null)
                                {
                                    completedNormally = true;
                                    return false;
                                }
                                enumerator = vsProject.References.GetEnumerator();
                                referenceIndex = -4;
                            }
                            break;
                        case 1:
                            referenceIndex = -3;
                            break;
                        case 2:
                            referenceIndex = -4;
                            break;
                        default:
                            completedNormally = true;
                            return false;
                    }

                    // In state -3 the list walk is handled here; every other state reaching this
                    // point is -4 and goes to the references loop.
                    if (referenceIndex == -3)
                    {
                        if (listEnumerator.MoveNext())
                        {
                            current = listEnumerator.Current;
                            referenceIndex = 1;
                            completedNormally = true;
                            return true;
                        }
                        // Disposing sets the state to -1, so any further MoveNext call returns
                        // false through the default case.
                        DisposeProjectsEnumerator();
                        listEnumerator = default(List<IProjectInfo>.Enumerator);
                        completedNormally = true;
                        return false;
                    }

                    while (enumerator.MoveNext())
                    {
                        var reference = (VSLangProj.Reference)enumerator.Current;
                        // Reference paths are resolved against the project's folder. For example,
                        // C:\src\app\app.vcxproj with ..\lib\lib.vcxproj gives
                        // C:\src\lib\lib.vcxproj, while a rooted reference path is kept as is by
                        // Path.Combine.
                        string path = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(owner.Project2.FullName), reference.Path));
                        Project project = ProjectLocator.FindProjectByFullPath(owner.addIn.Dte, path);
                        // A reference that matches no project in the DTE is skipped rather than
                        // yielded as null, and the loop moves on to the next reference.
                        if (project == null)
                            continue;
                        current = new EnvProjectWrapper(owner.addIn, project);
                        referenceIndex = 2;
                        completedNormally = true;
                        return true;
                    }
                    DisposeReferencesEnumerator();
                    enumerator = null;
                    completedNormally = true;
                    return false;
                }
                finally
                {
                    // This runs only on the exception path: every normal return sets
                    // completedNormally first.
                    if (!completedNormally)
                        ((IDisposable)this).Dispose();
                }
            }

            private void DisposeProjectsEnumerator()
            {
                referenceIndex = -1;
                listEnumerator.Dispose();
            }

            private void DisposeReferencesEnumerator()
            {
                referenceIndex = -1;
                var disposable = enumerator as IDisposable;
                if (disposable != null)
                    disposable.Dispose();
            }

            IProjectInfo IEnumerator<IProjectInfo>.Current => current;

            /// <summary>
            /// Reset is not supported; call GetEnumerator again to start a fresh walk.
            /// </summary>
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current => current;

            /// <summary>
            /// The first call on the creating thread in state -2 reuses this instance, and any
            /// other call builds a new one that shares owner. Either way, IncludeAll is captured at
            /// this moment.
            /// </summary>
            IEnumerator<IProjectInfo> IEnumerable<IProjectInfo>.GetEnumerator()
            {
                ProjectEnumerator result;
                if (referenceIndex == -2 && managedThreadId == Environment.CurrentManagedThreadId)
                {
                    referenceIndex = 0;
                    result = this;
                }
                else
                {
                    result = new ProjectEnumerator(0);
                    result.owner = owner;
                }
                result.disposed = IncludeAll;
                return result;
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return ((IEnumerable<IProjectInfo>)this).GetEnumerator();
            }
        }
    }

    #region ProjectConfigurationAccessor

    /// <summary>
    /// Ties one configuration identifier to a project wrapper and resolves the matching
    /// IVCConfiguration only when it is first read.
    /// </summary>
    private class ProjectConfigurationAccessor : ConfigurationBase
    {
        private int configurationVersion;
        private IVCConfiguration configuration;
        private EnvProjectWrapper owner;

        public ProjectConfigurationAccessor(EnvProjectWrapper project, ConfigurationIdentifier key, IVCConfiguration cachedConfiguration = null)
        {
            owner = project;
            configuration = cachedConfiguration;
            // The project's reload count is stored next to the cached configuration, so the
            // Configuration getter can tell when the cache belongs to an earlier load.
            configurationVersion = project.ReloadCount;
            Store = key;
        }

        public ProjectConfigurationAccessor(EnvProjectWrapper project) : this(project, project.ActiveConfiguration, null)
        {
        }

        public IVCConfiguration Configuration
        {
            get
            {
                // A lookup runs when nothing is cached or when ReloadCount differs from the stored
                // value, for example cached at 3 and read at 4. First throws
                // InvalidOperationException when no configuration has a matching name.
                if (configuration == null || configurationVersion != owner.ReloadCount)
                    configuration = owner.VcProject.Configurations.First(MatchesConfiguration);
                return configuration;
            }
        }

        /// <summary>
        /// Reads ExplicitSysroot from the LinuxGeneral property group of the current configuration.
        /// </summary>
        public string SysrootSetting => Configuration.GetCustomPropertyValue("LinuxGeneral", "ExplicitSysroot", true);

        public ConfigurationIdentifier Store { get; private set; }

        public IProjectInfo Project4 => owner;

        public ConfigSource References => null;

        /// <summary>
        /// Runs the GetAnnotatedIntelliSenseDirectories design-time target on the configuration and
        /// converts each output item's RelativePath to a native path. The target runs again on
        /// every call.
        /// </summary>
        public string[] GetIntelliSenseDirectories()
        {
            return Configuration.BuildDesignTimeTargets(new[] { "GetAnnotatedIntelliSenseDirectories" })
                .GetTargetOutput("GetAnnotatedIntelliSenseDirectories").Items.Select(i => PathUtil.ToNativePath(i.RelativePath)).ToArray();
        }

        public void RemoveConfiguration()
        {
            Configuration.Remove();
        }

        /// <summary>
        /// Plain, case-sensitive string equality on the name that includes the platform, so two
        /// configurations with the same name on different platforms do not match each other.
        /// </summary>
        private bool MatchesConfiguration(IVCConfiguration candidate)
        {
            return candidate.NameIncludingPlatform == Store.NameIncludingPlatform;
        }
    }

    #endregion

    /// <summary>
    /// A single shared instance (Instance2) whose instance methods fit the signatures of the static
    /// delegate fields: one selector over project files, and actions over Arduino projects, ESP-IDF
    /// projects, the add-in and the reports control.
    /// </summary>
    private sealed class CommandLambdaCache
    {
        public static ArrayComparer.PredicateFunc<IProjectFile, string> projectFileNameSelector;
        public static Action<ArduinoProject> projectReloadAction;
        public static Action<ArduinoProject> projectUnloadAction;
        public static Action<EspIdfProject> reportSaveAction;
        public static Action<EspIdfProject> reportCloseAction;
        public static Action<AddIn> addInStartAction;
        public static Action<AddIn> addInStopAction;
        public static Action<AddIn> addInRefreshAction;
        public static Action<AddIn> addInResetAction;
        public static Action<ProjectReportsToolControl> reportControlAction;
        public static readonly CommandLambdaCache Instance2 = new CommandLambdaCache();

        /// <summary>
        /// Uses the file's full path as its selected key.
        /// </summary>
        internal string GetProjectFilePath(IProjectFile file)
        {
            return file.FullPath;
        }

        /// <summary>
        /// Calls ManageLibraries on the Arduino project's code model source.
        /// </summary>
        internal void DisableWindow(ArduinoProject project)
        {
            project.CodeModelSource.ManageLibraries();
        }

        /// <summary>
        /// Despite the name, this opens the device terminal (the serial monitor command) through
        /// the PresetsService cast (BuildSystemBase.OpenDeviceTerminal).
        /// </summary>
        internal void StopProjectWindow(ArduinoProject project)
        {
            ((PresetsService)project).Close();
        }

        /// <summary>
        /// Hides the ESP-IDF project by calling SetVisible(false); CloseReportControl calls
        /// Complete instead.
        /// </summary>
        internal void CloseReportWindow(EspIdfProject project)
        {
            project.SetVisible(false);
        }

        internal void CloseReportControl(EspIdfProject project)
        {
            project.Complete();
        }

        /// <summary>
        /// Runs the tool window manager window on the add-in's GUI dispatcher, passing null as the
        /// second argument.
        /// </summary>
        internal void RunToolWindow(AddIn addIn)
        {
            ToolWindowManagerWindow.Run(addIn.guiDispatcher, null);
        }

        internal void ResetAddIn(AddIn addIn)
        {
            // Resets the AI engine itself; the next two methods only switch its controller's mode.
            addIn.aiEngine.Reset();
        }

        internal void ReloadAddInList(AddIn addIn)
        {
            // Switches the AI engine controller to Inactive; StartAddIn below sets Active.
            addIn.aiEngine.Controller.SetMode(AIEngine.EngineMode.Inactive);
        }

        internal void StartAddIn(AddIn addIn)
        {
            addIn.aiEngine.Controller.SetMode(AIEngine.EngineMode.Active);
        }

        /// <summary>
        /// Asks the reports control's controller to reload its project list.
        /// </summary>
        internal void ReloadProjectList(ProjectReportsToolControl control)
        {
            control.Controller.ReloadProjectList();
        }
    }

    /// <summary>
    /// Holds the language service object and the add-in that the callbacks need. The Activate*
    /// methods share one signature (session context, launch context, GDB session). Each returns
    /// true when it took charge of its window, including when it chose to disable that window, and
    /// false when the session does not concern it.
    /// </summary>
    private sealed class ToolWindowActivators
    {
        public CppLanguageServiceObject settings3;
        public AddIn addIn;

        /// <summary>
        /// The popup is themed by the language service, and its minimum and maximum sizes are read
        /// from the CodeJumps settings on each call, so changed settings apply to the next popup.
        /// </summary>
        internal ICodeJumpsPopup GetCodeJumpPopup(CodeJumpContext source)
        {
            CppLanguageServiceSettings.CodeJumpSettings codeJumps = settings3.Settings.CodeJumps;
            return new CodeJumpPopup(settings3.InnerService.Services.GetTheme(), source, new CodeJumpPopup.Bounds
            {
                MinWidth = codeJumps.MinimumPopupWidth,
                MinHeight = codeJumps.MinimumPopupHeight,
                MaxWidth = codeJumps.MaximumPopupWidth,
                MaxHeight = codeJumps.MaximumPopupHeight
            });
        }

        /// <summary>
        /// A non-null controller means a project is loaded, so the window activates with
        /// ProjectLoaded and is initialized with that controller and the details callback; a null
        /// controller disables the window.
        /// </summary>
        internal void ActivateCodeExplorer(object sender, CodeExplorerStateEventArgs args)
        {
            try
            {
                // The callback is passed into Initialize so that the control can open or close the
                // details window through InitializeCodeExplorerDetails.
                var detailsCallback = new CodeExplorerDetailsCallback(InitializeCodeExplorerDetails);
                if (args.Controller != null)
                {
                    Diagnostics2.Log.Info("Enabling CodeExplorer command...");
                    addIn.codeExplorerWindow.ActivateWithReason(CodeExplorerActivationReason.ProjectLoaded, control => control.Initialize(args.Controller, detailsCallback));
                }
                else
                {
                    Diagnostics2.Log.Info("Disabling CodeExplorer command...");
                    // The control may not exist yet; when it does, its controller is cleared
                    // before the window is disabled.
                    CodeExplorerToolControl control = addIn.codeExplorerWindow.GetControl();
                    if (control != null)
                        control.Controller = null;
                    addIn.codeExplorerWindow.Disable();
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and not rethrown, so it never propagates to whoever raised
                // the event.
                Diagnostics2.Log.Error(ex, "failed to update CodeExplorer");
            }
        }

        internal void InitializeCodeExplorerDetails(ICodeExplorerDetailsView view, bool activate)
        {
            // A null view closes the details window; otherwise the view is handed to the control,
            // and activate decides whether the window is brought forward.
            if (view == null)
            {
                addIn.codeExplorerDetailsWindow.DisableWindow();
                return;
            }
            addIn.codeExplorerDetailsWindow.ShowWindow(control => control.Details = view, activate);
        }

        internal PreprocessorLensControl ActivatePreprocessorLens()
        {
            PreprocessorLensControl lensControl = null;
            // The result is whatever the callback assigned before ActivateWindow returned; if the
            // callback has not run by then, null is returned.
            addIn.PreprocessorLensWindow.ActivateWindow(host => lensControl = host.HostedControl, ToolWindowActivationMode.Explicit);
            return lensControl;
        }

        internal bool ActivateGdbSession(SessionContext context, DebugLaunchContext arguments, GdbCompletionHost session)
        {
            // Only a live session opens the GDB session window, and the session is attached from
            // the GUI thread.
            if (session != null)
            {
                addIn.gdbSessionWindow.ActivateWithReason(GDBSessionActivationReason.SessionStarting, host => host.InnerControl.SetSessionWrapperFromGUIThread(session));
                return true;
            }
            return false;
        }

        internal bool ActivateLiveTracing(SessionContext context, DebugLaunchContext arguments, GdbCompletionHost session)
        {
            var androidContext = context as AndroidDebugContext;
            // Applies only to an Android context launched with an AndroidLaunchSession
            // configuration; every other session returns false.
            if (androidContext != null && arguments != null && arguments.Configuration is AndroidLaunchSession)
            {
                if ((arguments.Configuration as AndroidLaunchSession).LogCatEnabled)
                {
                    addIn.logCatWindow.ActivateWindow(logCat =>
                    {
                        // A new logcat stream is started only when the window has no device or
                        // shows a different serial. For the same device the existing stream is
                        // kept, and only the PID filter moves to the new process.
                        if (logCat.Device == null || logCat.Device.Serial != androidContext.GetDevice().Serial)
                        {
                            var adbClient = new AdbClient(SdkTools.AdbPath, null);
                            adbClient.SelectedDevice = androidContext.GetDevice();
                            adbClient.StartLogcat(logCat, androidContext.GetDevice());
                        }
                        logCat.ApplyPidFilter(new HashSet<int> { androidContext.GetProcessId() });
                    }, ToolWindowActivationMode.Implicit);
                }
                // This is posted to the GUI context for every Android launch, whether or not
                // LogCat is enabled.
                addIn.guiSyncContext.Post(addIn.updateVisualAssistCacheState, true);
                return true;
            }
            return false;
        }

        internal bool ActivateHardwareRegisters(SessionContext context, DebugLaunchContext arguments, GdbCompletionHost session)
        {
            // Needs a session, a context and an embedded (MbedSettingsBase) configuration;
            // InnerControl may be null, in which case nothing is attached.
            if (session != null && context != null && session.Settings.Configuration is MbedSettingsBase)
            {
                addIn.embeddedRegistersWindow.ActivateWithReason(HardwareRegistersActivationReason.SessionStarting, host => host.InnerControl?.AttachSession(session));
                return true;
            }
            return false;
        }

        internal bool ActivateRealTimeWatch(SessionContext context, DebugLaunchContext arguments, GdbCompletionHost session)
        {
            if (context != null && session?.GetSession() != null)
            {
                var embedded = session?.Settings?.Configuration as MbedSettingsBase;
                // A non-embedded session, or an edition where Custom is unavailable, returns
                // false. Otherwise the backend decides the reason, so the window opens even for an
                // incompatible session.
                if (embedded != null && EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
                {
                    var backend = new RealTimeWatchBackend(session, embedded);
                    addIn.RealTimeWatchWindow.ActivateWithReason(
                        backend.RealTimeWatchEnabled ? RealTimeWatchActivationReason.CompatibleSessionStarted : RealTimeWatchActivationReason.IncompatibleSessionStarted,
                        control => control.OnSessionStarted(backend));
                    return true;
                }
            }
            return false;
        }

        internal bool ActivateIntegrationTests(SessionContext context, DebugLaunchContext arguments, GdbCompletionHost session)
        {
            if (EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
            {
                // Playback takes priority over recording: an EmbeddedTestRunner starts playback,
                // then a test framework alone starts recording, and with neither the window is
                // disabled. Every case returns true while the edition allows it.
                var testRun = session?.GetTestRun() as EmbeddedTestRunner;
                if (testRun != null)
                    addIn.integrationTestWindow.ActivateWithReason(IntegrationTestActivationReason.PlaybackSessionStarted, control => control.OnSessionStarted(testRun));
                else if (session?.TestFramework != null)
                    addIn.integrationTestWindow.ActivateWithReason(IntegrationTestActivationReason.RecordingSessionStarted, control => control.OnSessionStarted(session.TestFramework, (session.Settings.Configuration as IDebugController)?.Settings));
                else
                    addIn.integrationTestWindow.DisableWindow();
                return true;
            }
            return false;
        }

        internal bool ActivateChronometer(SessionContext context, DebugLaunchContext arguments, GdbCompletionHost session)
        {
            if (EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
            {
                var embedded = session?.Settings.Configuration as MbedSettingsBase;
                // The chronometer needs an embedded configuration that also exposes
                // IDebugController settings; without them the window is disabled, and the method
                // still returns true.
                if (embedded != null && (embedded as IDebugController)?.Settings != null)
                    addIn.chronometerWindow.ActivateWithReason(ChronometerActivationReason.SessionStarted, control => control.AttachTimestampManager(session, (embedded as IDebugController)?.Settings));
                else
                    addIn.chronometerWindow.DisableWindow();
                return true;
            }
            return false;
        }

        internal bool ActivateHardwareTracing(SessionContext context, DebugLaunchContext arguments, GdbCompletionHost session)
        {
            if (EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
            {
                var embedded = session?.Settings.Configuration as MbedSettingsBase;
                // GetTracingClient is called once for the check and again inside the callback, so
                // the window receives the client returned at callback time.
                if (embedded != null && embedded.GetTracingClient() != null)
                    addIn.liveTracingWindow.ActivateWithReason(HardwareTracingActivationReason.SessionStarted, control => control.AttachTracingClient(session, embedded.GetTracingClient()));
                else
                    addIn.liveTracingWindow.DisableWindow();
                return true;
            }
            return false;
        }

        internal bool ActivateRawTerminal(SessionContext context, DebugLaunchContext arguments, GdbCompletionHost session)
        {
            // Without device terminal settings, no terminal is opened and the method returns
            // false.
            if (session?.GetDeviceSettings()?.DeviceTerminalSettings != null)
            {
                DeviceTerminalSettings terminalSettings = session.GetDeviceSettings().DeviceTerminalSettings;
                // A subsystem may open its own terminal. When no subsystem exists the result is
                // null, which GetValueOrDefault treats as not handled.
                bool? handled = session.Settings?.GetSubsystem<IRawTerminalHandler>(false)?.TryOpenTerminal(session, terminalSettings);
                if (!handled.GetValueOrDefault())
                {
                    // The serial port is applied to the local copy by ref before it is bundled, so
                    // the window receives the adjusted settings.
                    ArduinoProject.ApplySerialPort(ref terminalSettings, session.GetDeviceSettings(), false);
                    var settingsBundle = new TerminalSettingsBundle(
                        terminalSettings,
                        session?.GetDeviceSettings(),
                        session.Settings?.LaunchOptions?.ProjectInfo?.RawTerminalResetSequence,
                        (session?.Settings as ITerminalSettingsProvider)?.TerminalSettings);
                    addIn.RawTerminalWindow.ActivateWithReason(RawTerminalActivationReason.SessionStarting, host => host.InnerControl?.Initialize(settingsBundle));
                    // True only when the built-in terminal window opened; the method returns false
                    // both when a subsystem handled the terminal and when there were no settings.
                    return true;
                }
            }
            return false;
        }

        internal bool ActivateProfiler(SessionContext context, DebugLaunchContext arguments, GdbCompletionHost session)
        {
            // Either an embedded profiler backend or an IProfilerSource subsystem is enough to
            // start profiling this session.
            if ((session?.Settings?.Configuration as MbedSettingsBase)?.GetProfilerBackend() != null ||
                session?.Settings?.GetSubsystem<IProfilerSource>(false) != null)
            {
                addIn.profilerWindow.ActivateWithReason(ProfilerActivationReason.SessionStarted, profiler => profiler.StartSession(session));
                return true;
            }
            return false;
        }

        /// <summary>
        /// The Live Watch window follows an embedded session (its live watch engine reads the
        /// running target's memory); it opens by itself as its watches are kept or not.
        /// </summary>
        internal bool ActivateCodeExplorerDetailsOrLiveWatch(SessionContext context, DebugLaunchContext arguments, GdbCompletionHost session)
        {
            if (context != null && session?.Settings?.Configuration is MbedSettingsBase)
            {
                // A new initializer per call captures this session for the callback that runs when
                // the window activates.
                var initializer = new IProjectContext { liveWatchTarget = session };
                // With no control yet, ?. yields null and null > 0 is false, so the reason becomes
                // SessionStartingWithNoVariables; with three kept variables it becomes
                // SessionStartingWithVariables.
                bool hasVariables = addIn.liveWatchWindow.GetControl()?.Controller.Variables.Count > 0;
                addIn.liveWatchWindow.ActivateWithReason(hasVariables ? VisualGDB.GUI.AdvancedAnalysis.LiveWatch.LiveWatchActivationReason.SessionStartingWithVariables : VisualGDB.GUI.AdvancedAnalysis.LiveWatch.LiveWatchActivationReason.SessionStartingWithNoVariables, initializer.InitializeLiveWatch);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The Visual Watch window follows every session that can evaluate expressions; it opens
        /// by itself as its watches are kept or not.
        /// </summary>
        internal bool ActivateVisualWatch(SessionContext context, DebugLaunchContext arguments, GdbCompletionHost session)
        {
            if (context != null && session != null)
            {
                var initializer = new VisualWatchInitializer { visualWatchTarget = session };
                // Same rule as live watch: a missing control or zero watches selects
                // SessionStartedWithNoWatches.
                bool hasWatches = addIn.visualWatchWindow.GetControl()?.Controller.Watches.Count > 0;
                addIn.visualWatchWindow.ActivateWithReason(hasWatches ? VisualWatchActivationReason.SessionStartedWithWatches : VisualWatchActivationReason.SessionStartedWithNoWatches, initializer.InitializeVisualWatch);
                return true;
            }
            return false;
        }

        internal bool ActivateSshConsole(SessionContext context, DebugLaunchContext arguments, GdbCompletionHost session)
        {
            if (session == null)
                return false;

            // The session's own connection is checked first. Only when that is not plain SSH does
            // the project's remote host decide, and that branch also accepts a WSL host.
            if (session.Settings?.Configuration?.Transport?.HostSettings?.Transport == TransportType.SSH)
            {
                addIn.sshChannelWindow.ActivateWithReason(SSHConsoleActivationReason.SessionStarting, channel => channel.ConnectSession(session.Settings.Configuration.Transport.HostSettings, session.GetDeviceSettings(), null));
                return true;
            }

            var transport = session.Settings?.BuildHost?.Transport;
            if (transport == TransportType.SSH || transport == TransportType.LinuxSubsystem)
            {
                // This branch connects through the build host's settings, not the configuration's
                // transport settings.
                addIn.sshChannelWindow.ActivateWithReason(SSHConsoleActivationReason.SessionStarting, channel => channel.ConnectSession(session.Settings.BuildHost, session.GetDeviceSettings(), null));
                return true;
            }
            return false;
        }

        internal void ShowBuildLog(object sender, BuildLogManager.SummaryChangedEventArgs entry)
        {
            // A null or empty result set closes the build log window.
            if (DataExtensions.IsNullOrEmpty(entry.CategoryResults))
            {
                addIn.advancedBuildLogWindow.DisableWindow();
                return;
            }

            // This proceeds when the window is already activated, when there is not exactly one
            // category, or when the single category has neither errors nor warnings. A single
            // category with errors or warnings in a window that is not activated does nothing
            // here.
            if (addIn.advancedBuildLogWindow.IsActivated || entry.CategoryResults.Length != 1 || !entry.CategoryResults[0].Summary.HasErrors && !entry.CategoryResults[0].Summary.HasWarnings)
            {
                int reactivationTimeout = AppHost.ActionRunner.Settings.AdvancedBuild.BuildWindowReactivationTimeout;
                // In Regular log mode the reactivation timeout is forced to 0, so SetControlPage
                // is never called.
                if (AppHost.ActionRunner.Settings.AdvancedBuild.BuildLogMode == ProjectBuildLogMode.Regular)
                    reactivationTimeout = 0;

                bool activate = true;
                // A missing primary log, or one with errors, warnings or a cancellation, shows the
                // logs without activating the window and drops the timeout. A clean primary log
                // with timeout 5 in another mode activates the window and then calls
                // SetControlPage(5).
                if (entry.PrimaryLog == null || entry.PrimaryLog.Summary.HasErrors || entry.PrimaryLog.Summary.HasWarnings || entry.PrimaryLog.Summary.WasCanceled)
                {
                    activate = false;
                    reactivationTimeout = 0;
                }

                addIn.advancedBuildLogWindow.ShowWindow(control => control.Controller.SetLogs(entry), activate);
                // The AI host is told about the new logs every time they are shown, whether or not
                // the window was activated.
                addIn.aiHost.OnBuildLogsUpdated(entry);
                if (reactivationTimeout > 0)
                    addIn.advancedBuildLogWindow.SetControlPage(reactivationTimeout);
            }
        }

        internal bool ActivateCombinedConsole(SessionContext context, DebugLaunchContext arguments, GdbCompletionHost session)
        {
            // When separate consoles are in use, the combined console is not this method's concern
            // and false is returned.
            if (ConsoleWindowSet.UseSeparateConsoles)
                return false;
            addIn.combinedConsoleWindow.ActivateWithReason(ConsoleActivationReason.DebugSessionStarted, ConfigureCombinedConsole);
            return true;
        }

        internal void ConfigureCombinedConsole(ToolWindowHost<CombinedOutputToolControl.ControllerImpl> host)
        {
            // When the user asks for multiple windows, DisableCombinedConsole is called.
            host.InnerControl.MultiWindowModeRequested = DisableCombinedConsole;
        }

        internal void DisableCombinedConsole(object sender, EventArgs e)
        {
            // The preference is saved before the combined window closes, and then every console
            // activator runs again with MultiWindowModeChanged.
            AppHost.ActionRunner.Settings.Common.GUI.UseCombinedConsoleWindow = false;
            AppHost.ActionRunner.Settings.Save();
            addIn.combinedConsoleWindow.DisableWindow();
            addIn.launchState.ActivateAll(ConsoleActivationReason.MultiWindowModeChanged);
        }

        internal bool ActivatePioDebugger(SessionContext context, DebugLaunchContext arguments, GdbCompletionHost session)
        {
            if (EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
            {
                ProjectSubsystemSettingsBase subsystemSettings;
                // With no session the settings stay null, so the window is disabled. A non-null
                // session whose Settings is not a ProjectContext4 makes the cast throw
                // InvalidCastException.
                if (session == null)
                    subsystemSettings = null;
                else
                    subsystemSettings = ((ProjectContext4)session.Settings).Configuration.Project;

                // Only Pico SDK projects attach the PIO debugger; any other project disables the
                // window while still returning true.
                if (subsystemSettings is PicoSDKProjectSubsystemSettings)
                    addIn.pioDebuggerWindow.ActivateWithReason(PIODebuggerActivationReason.SessionStarted, control => control.AttachDebugSession(session));
                else
                    addIn.pioDebuggerWindow.DisableWindow();
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Carries the session into the live watch initialization callback;
    /// ActivateCodeExplorerDetailsOrLiveWatch creates one per activation.
    /// </summary>
    private sealed class IProjectContext
    {
        public GdbCompletionHost liveWatchTarget;

        /// <summary>
        /// The session's engine, and the live watch plug-ins that fit its program, each shown on its
        /// own page.
        /// </summary>
        internal void InitializeLiveWatch(LiveWatchToolControl control)
        {
            var engine = liveWatchTarget.GetLiveWatchEngine();
            control.Controller.Initialize(engine, engine.CreateLiveWatchPlugins());
        }
    }

    /// <summary>
    /// Carries the session into the visual watch callback, one instance per activation.
    /// </summary>
    private sealed class VisualWatchInitializer
    {
        public GdbCompletionHost visualWatchTarget;

        internal void InitializeVisualWatch(VisualWatchToolControl control)
        {
            control.Controller.Initialize(visualWatchTarget);
        }
    }

    private sealed class NatvisSearchContext
    {
        public string fileNameFilter;

        /// <summary>
        /// Case-insensitive suffix match using the current culture, so a filter of .natvis matches
        /// C:\x\Types.NATVIS.
        /// </summary>
        internal bool MatchesFileName(IProjectFile file)
        {
            return file.FullPath.EndsWith(fileNameFilter, StringComparison.CurrentCultureIgnoreCase);
        }
    }

    /// <summary>
    /// Carries one project's settings and name into callbacks for two different controls: coverage
    /// reports and the memory explorer.
    /// </summary>
    private sealed class CoverageReportsInitializer
    {
        public VisualGDBProjectSettings2 coverageProject;
        public string coverageProjectName;

        internal void InitializeCoverageReports(CoverageReportsToolControl control)
        {
            control.Initialize(new StartupProjectWithCoverage(coverageProject, coverageProjectName));
        }

        internal void SetMonitoredProject(MemoryExplorerToolControl control)
        {
            control.Controller.SetMonitoredProject(coverageProject, coverageProjectName);
        }
    }
}
