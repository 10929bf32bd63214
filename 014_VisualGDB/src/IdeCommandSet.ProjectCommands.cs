/*
 * Menu commands that act on the IDE's projects and debug sessions: profiling, programming a device
 * without debugging, deploying, attaching, opening properties windows and terminals, toggling
 * session options and importing folders into a project. Commands deriving from BuildTracker pass a
 * category, command id and command-set GUID to the base class and take no argument in Execute, so
 * they find their project through the parent (startup or selected project). Commands deriving from
 * CommandBase2 get the clicked context object in Execute and decide their menu state in IsVisible.
 * The parent IdeCommandSet is the shared state: it supplies the DTE objects, the startup project,
 * WrapProject, PackageCommon and DebugSessionHub. Most Execute methods catch exceptions and show
 * them in a dialog instead of letting them reach the IDE.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Dravidor.GUI.Portable.Legacy;
using ZalmeZa.Commands;
using ZalmeZa.Debugging;
using ZalmeZa.Terminal.LowLevel;
using LanlaLix;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Interfaces.Plugins;

internal partial class IdeCommandSet : CommandBase, IDisposable
{
    /// <summary>
    /// Runs a caller-supplied action against the startup project, but only when that project's host
    /// is an ESPIDFProject. The constructor also sets RecomputeVisibility.
    /// </summary>
    public class ESPIDFCommand : BuildTracker
    {
        readonly Action<ESPIDFProject> _Action;

        public ESPIDFCommand(IdeCommandSet parent, CommandIds id, Action<ESPIDFProject> action)
            : base(parent, BuildTracker.CommandCategory.EspIdf, false, id, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}")
        {
            _Action = action;
            RecomputeVisibility = true;
        }

        /// <summary>
        /// Goes from Parent.StartupProject to its Object as a VirtualProjectNode, then
        /// pattern-matches its HostProject. A null at any step, or any other host type, ends in the
        /// same exception, so callers have a single failure path.
        /// </summary>
        protected ESPIDFProject ProvideStartupProject()
        {
            var project = Parent.StartupProject?.Object as VirtualProjectNode;
            if (project?.HostProject is ESPIDFProject espIdfProject)
                return espIdfProject;

            throw new Exception("Startup project is not an ESP-IDF project");
        }

        /// <summary>
        /// Failures in resolving the project and failures inside the action both end in the same
        /// error box. The action is never called without a resolved project.
        /// </summary>
        public override void Execute()
        {
            try
            {
                var project = ProvideStartupProject();
                _Action(project);
            }
            catch (Exception ex)
            {
                Dialogs2.ShowMessageBoxError(ex);
            }
        }
    }

    /// <summary>
    /// The constructor stores itself in the static CommandInstance, so the most recently built
    /// instance is the one reachable through that property, and DoExecute can then be called with a
    /// specific project. vsVersion chooses the command id: 10 or higher gives the VS2012 id, and 9
    /// or lower gives the VS2010 id.
    /// </summary>
    internal class LaunchPerformanceSession : BuildTracker
    {
        public static LaunchPerformanceSession CommandInstance { get; private set; }
        public LaunchPerformanceSession(IdeCommandSet parent, int vsVersion) : base(parent, BuildTracker.CommandCategory.Profiling, false, vsVersion > 9 ? CommandGroup.idLaunchPerformanceSessionInVS2012 : CommandGroup.idLaunchPerformanceSessionInVS2010, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}")
        {
            CommandInstance = this;
        }

        public override void Execute()
        {
            DoExecute(null);
        }

        /// <summary>
        /// Steps in order: edition gate, project (null means the startup project), launch options,
        /// a required settings file, then a dialog chosen by project subsystem. The chosen settings
        /// are stored, and the profiler runs over SSH or a normal debug session starts. Any early
        /// return leaves no session running.
        /// </summary>
        public void DoExecute(EnvDTE.Project prj)
        {
            if (!EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
            {
                Dialogs2.Show("Profiling is only supported in Custom and Ultimate editions of VisualGDB");
                return;
            }

            if (prj == null)
                prj = ProjectFinder.GetStartupProject(Parent.Dte2);

            VisualGDB.GDBSessionLaunchOptions options;
            try
            {
                options = LaunchOptionsResolver.ResolveLaunchOptions(Parent, prj, null);
            }
            catch (Exception ex)
            {
                Dialogs2.ShowMessageBoxError(ex);
                return;
            }

            if (!options.MainSettingsFile.SettingsFileExists)
            {
                Dialogs2.Show("Cannot determine VisualGDB settings file for the startup project");
                return;
            }

            var proj = Parent.WrapProject(prj, true);

            LanlaLixSettings resultProfilingSettings = null;
            // The settings file stays open for editing for the whole flow. The using block
            // disposes it on every return path, including the early returns from cancelled
            // dialogs.
            using (var settings = proj.OpenSettingsFileForEditing(false))
            {
                try
                {
#pragma warning disable CS0612 // Type or member is obsolete
                    using (var ctx = new SessionContext2(settings.GetSettings(), null, LaunchOptionsFactory.CreateForProject(proj, true)))
#pragma warning restore CS0612 // Type or member is obsolete
                    {
                        // The embedded subsystem is checked first, so a project that references
                        // both subsystems takes the embedded path.
                        if (ctx.CheckPackageReference<EmbeddedProjectSubsystem>() != null)
                        {
                            string launchTime;
                            // Stops silently when profiling info can't be gathered. Otherwise
                            // launchTime is handed on to the session window.
                            if (!ProfilerHelper.CanGatherProfilingInfoForProject(ctx, proj, settings, out launchTime))
                                return;

                            var wnd = new VisualGDB.WPF.Embedded.Profiler.NewProfilingSessionWindow(ProfilerHelper.GetLastProfilingSettings(proj, true), launchTime);
                            // If the window finds no relocations, the CMake profiling mode is
                            // cleared. The change is saved both through the settings file and
                            // through the context, and the user is asked to rebuild. The handler
                            // always returns true.
                            wnd.HandleNoRelocationsFound += delegate
                            {
                                ctx.SetSetting(ProjectProperty.CMakeSessionProfilingMode, null);
                                settings.Save();
                                ctx.SaveSettings(proj, null);
                                Dialogs2.ShowMessageBoxWarning("Project settings changed. Please build your project again.");
                                return true;
                            };
                            if (wnd.ShowDialogWithDefaultParent() != true)
                                return;

                            resultProfilingSettings = wnd.Controller.Settings;
                        }
                        else if (ctx.CheckPackageReference<RemoteBuildSubsystem>() != null)
                        {
                            // Unlike the embedded branch, this one passes a new LanlaLixSettings
                            // when no earlier settings were stored for the project.
                            var wnd = new VisualGDB.WPF.Profiler.NewLinuxProfilingSessionWindow(ProfilerHelper.GetLastProfilingSettings(proj, false) ?? new LanlaLixSettings());
                            if (wnd.ShowDialogWithDefaultParent() != true)
                                return;

                            resultProfilingSettings = wnd.Controller.Settings;
                        }
                        else
                        {
                            throw new Exception("Don't know how to profile the current project type");
                        }
                    }

                    // The edition is checked again here. Only when it passes are the dialog's
                    // settings attached to the launch options, with the session directory reset to
                    // the project default on every launch.
                    if (EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
                    {
                        options.ProfilingSettings = resultProfilingSettings;
                        options.ProfilingSettings.SessionFileDirectory = ProfilerHelper.GetDefaultProfilingSessionDirectory(proj);
                    }

                    // The settings are saved before the launch starts, so they are kept even if
                    // the launch itself throws.
                    ProfilerHelper.StoreLastProfilingSettings(proj, options.ProfilingSettings);
                    var linuxProfilerSettings = resultProfilingSettings.Linux;
                    // Only an SSH-mode Linux section goes through LinuxProfilerRunner. A null
                    // Linux section, as on the embedded path, or any other mode starts a normal
                    // debug session with the profiling options.
                    if (linuxProfilerSettings != null && linuxProfilerSettings.Mode == LinuxProfilingMode.SSH)
                        LinuxProfilerRunner.ExecuteRemotely(settings.GetSettings(), options);
                    else
                        Parent.StartDebugSession(options, false);
                }
                catch (Exception ex)
                {
                    Dialogs2.ShowMessageBoxError(ex);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Programs the target's memory without starting a debug session. If the project's terminal
    /// settings ask for it, a device terminal opens afterwards.
    /// </summary>
    private class LaunchGDBProjectWithoutDebugging : BuildTracker
    {
        public LaunchGDBProjectWithoutDebugging(IdeCommandSet parent) : base(parent, BuildTracker.CommandCategory.Launch, false, CommandGroup.idLaunchProjectWithoutDebugging, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}") { }

        public override void Execute()
        {
            ExecuteForProject(Parent, null);
        }

        /// <summary>
        /// prj is passed by reference so the resolver can fill it in when it is null. The resolved
        /// value is then used below for the configuration-error check.
        /// </summary>
        static public void ExecuteForProject(IdeCommandSet instance, EnvDTE.Project prj)
        {
            VisualGDB.GDBSessionLaunchOptions options = null;
            try
            {
                options = LaunchOptionsResolver.ResolveLaunchOptionsForProject(instance, ref prj, null);
            }
            catch (Exception ex)
            {
                Dialogs2.ShowMessageBoxError(ex);
                return;
            }

            // These are declared outside the try so the catch blocks and the code after them can
            // read them. mgr feeds the failure window, and terminalSettings with settings feed the
            // terminal opened at the end.
            ViewKind mgr = null;
            DeviceTerminalSettings terminalSettings = null;
            VisualGDB.VisualGDBProjectSettings2 settings = null;

            try
            {
                settings = PathHelper.GetSettings(options);

                // An embedded host reporting configuration errors makes the method return right
                // away. Nothing is programmed and no terminal opens, because terminalSettings is
                // still null here.
                if (((prj?.Object as VirtualProjectNode)?.HostProject as EmbeddedProjectHost)?.HasConfigurationErrors() == true)
                    return;

                // The terminal is prepared only when ShowAfterProgramming is true. The helper
                // takes terminalSettings by ref and may replace it with the effective connection
                // target and port.
                if (settings.DeviceTerminalSettings?.ShowAfterProgramming == true)
                {
                    terminalSettings = settings.DeviceTerminalSettings;
                    ArduinoProject.ApplyEffectiveConnectionTargetAndPort(ref terminalSettings, settings, false);
                }

                // Programming runs inside a progress task. The int result type is only there to
                // satisfy ItemizedAction, and the body always returns 0.
                ExtensionHost.ServiceLocator.RunWithProgress<int>(new ItemizedAction<int>(delegate (IItemizedProgressReporter r)
                {
                    r.ReportTaskProgress(-1, -1, null);
                    // The log sink is created the first time the session-ready handler runs and
                    // reused afterwards. A new listener log handler, though, is added on every
                    // call.
                    BuildLogLineHandler logSink = null;
                    using (var sink = new VSProjectBuildStreamSink(new BuildLogSinks.ProgressReporterSink(r), WatchRequest.None, null, null))
                    using (var ctx = new ActivationContext(settings, ExtensionHost.ServiceLocator.GetDiagnostics(), options, sink, DebugMode.ProgramOnly, LaunchSession.LaunchFlags.All))
                    {
                        // One listener is attached to the bus gateway manager, gets the session's
                        // log lines and is passed to RunProgramming.
                        var listener = new ProgrammingListener();
                        ctx.BusGatewayManager.Listener = listener;
                        mgr = ctx.BusGatewayManager;
                        // Aborting the progress task disposes the context, which tears down the
                        // programming run. The IsAborted check right after subscribing catches an
                        // abort that came before the handler was attached.
                        r.Aborted += delegate
                        {
                            ctx?.Dispose();
                        };

                        if (r.IsAborted)
                            throw new OperationCanceledException();

                        ctx.ProgressReporter = r;
                        ctx.SessionEvents.Subscribe(new SessionReadyHandler(delegate (SessionContext session)
                        {
                            if (logSink == null)
                                logSink = new BuildLogLineHandler((scope, category, type, line, tag, timestamp) => r.AppendLogLine(line));
                            session.AddLogHandler(logSink);
                            session.AddLogHandler(new BuildLogLineHandler(listener.OnLogLine));
                        }));
                        ctx.RunProgramming(listener);
                    }
                    return 0;
                }), "Programming target memory", default(ItemizedOptions), new string[] { "Programming memory" });

                // This message is reached only when the progress task finished without throwing.
                // Passing the setting by ref lets the user suppress later confirmations.
                Dialogs2.ShowMessageUnlessSuppressed("The device has been programmed successfully.", ref ExtensionHost.ServiceLocator.GetSettings().Embedded.Other.ConfirmMemoryProgramming);
            }
            catch (BareMetalDevice.InformationalException ex)
            {
                Dialogs2.ShowMessageBoxInformation(ex.Message);
            }
            catch (Exception ex)
            {
                Dialogs2.ReportException(ex);

                // A cancellation is reported but keeps the terminal and skips the failure window.
                // Any other failure clears terminalSettings and shows the failure window, which
                // gets the gateway manager captured earlier.
                if (!(ex is OperationCanceledException))
                {
                    terminalSettings = null;
                    new VisualGDB.GUI.WPF.DebuggingFailedWindow(ex, mgr).ShowDialogWithDefaultParent();
                }
            }

            if (terminalSettings != null)
            {
                //Do this outside of the task since the task may have been stopped
                try
                {
                    // The project's raw reset sequence is passed when its ProjectInfo provides
                    // one; otherwise null is passed.
                    ExtensionHost.ServiceLocator.GetManager().OpenDeviceTerminal(terminalSettings, settings, options?.ProjectInfo?.RawTerminalResetSequence, null);
                }
                catch (Exception ex)
                {
                    Dialogs2.ShowMessageBoxError(ex);
                }
            }
        }
    }

    private class DeployProjectOutput : BuildTracker
    {
        public DeployProjectOutput(IdeCommandSet parent) : base(parent, BuildTracker.CommandCategory.Deploy, false, CommandGroup.idDeployProjectOutputs, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}") { }

        /// <summary>
        /// Visible only when the settings are Linux project settings with a valid deployment host.
        /// Null settings or any other project type hide the command.
        /// </summary>
        public override void ApplyProjectSpecificVisibility(ProjectKind type, VisualGDB.VisualGDBProjectSettings2 settings, bool androidInstalled)
        {
            IsVisible = RemoteHostSettings.IsValid((settings?.Project as LinuxProjectSubsystemSettings)?.DeploymentHost);
        }

        public override void Execute()
        {
            ExecuteForProject(Parent, null);
        }

        /// <summary>
        /// Resolves options the same way as programming, then builds an ActivationContext in
        /// DeployOnly mode. Only the remote post-build actions run; the progress sink has no
        /// reporter attached.
        /// </summary>
        static public void ExecuteForProject(IdeCommandSet instance, EnvDTE.Project prj)
        {
            VisualGDB.GDBSessionLaunchOptions options = null;
            try
            {
                options = LaunchOptionsResolver.ResolveLaunchOptionsForProject(instance, ref prj, null);
            }
            catch (Exception ex)
            {
                Dialogs2.ShowMessageBoxError(ex);
                return;
            }

            try
            {
                var settings = PathHelper.GetSettings(options);

                using (var sink = new VSProjectBuildStreamSink(new BuildLogSinks.ProgressReporterSink(null), WatchRequest.None, null, null))
                using (var ctx = new ActivationContext(settings, ExtensionHost.ServiceLocator.GetDiagnostics(), options, sink, DebugMode.DeployOnly, LaunchSession.LaunchFlags.All))
                {
                    ctx.EnsureRemotePostBuildOnlyActionsProcessed();
                }
                // The confirmation comes after the context is disposed and only when nothing
                // threw. It can be suppressed through the referenced setting.
                Dialogs2.ShowMessageUnlessSuppressed("The project output(s) have been deployed.", ref ExtensionHost.ServiceLocator.GetSettings().Common.Other.ConfirmTargetDeployment);
            }
            catch (Exception ex)
            {
                Dialogs2.ShowMessageBoxError(ex);
            }
        }
    }

    private class AttachToEmbeddedProject : BuildTracker
    {
        public AttachToEmbeddedProject(IdeCommandSet parent) : base(parent, BuildTracker.CommandCategory.Launch, false, CommandGroup.idAttachToEmbeddedDevice, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}") { }

        public override void Execute()
        {
            ExecuteForProject(Parent, null);
        }

        /// <summary>
        /// Uses the normal launch options but switches the start mode, so the session attaches to
        /// the running device instead of programming and starting it.
        /// </summary>
        public static void ExecuteForProject(IdeCommandSet instance, EnvDTE.Project prj)
        {
            try
            {
                var sessionOptions = LaunchOptionsResolver.ResolveLaunchOptions(instance, prj, null);
                sessionOptions.SpecialStartMode = DebugSessionStartMode.AttachToEmbeddedDevice;
                instance.StartDebugSession(sessionOptions, false);
            }
            catch (Exception ex)
            {
                Dialogs2.ShowMessageBoxError(ex);
            }
        }
    }

    private class LaunchCMakeDebugger : BuildTracker
    {
        public LaunchCMakeDebugger(IdeCommandSet parent) : base(parent, BuildTracker.CommandCategory.CMake, false, CommandGroup.idLaunchCMakeDebugger, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}") { }

        public override void Execute()
        {
            try
            {
                // A missing startup project and a project that is not an advanced CMake project
                // give two different messages. The debug session starts in the current directory.
                var prj = ((ProjectFinder.GetStartupProject(Parent.Dte2) ?? throw new Exception("No startup project found")).Object as VirtualProjectNode)?.HostProject as AdvancedCMakeProjectSubsystem;
                if (prj == null)
                    throw new Exception("The startup project is not an advanced CMake project");
                prj.LaunchDebugSessionInCurrentDirectory(false, null);
            }
            catch (Exception ex)
            {
                Dialogs2.ShowMessageBoxError(ex);
            }
        }
    }

    internal class GDBProjectProperties : BuildTracker
    {
        public GDBProjectProperties(IdeCommandSet parent) : base(parent, BuildTracker.CommandCategory.Properties, false, CommandKind.Code272, "{F1536EF8-92EC-443C-9ED7-FDADF150DA82}") { }

        public override void Execute()
        {
            // Uses the project selected in Solution Explorer. When nothing is selected, the
            // exception is thrown from Execute itself rather than shown through a dialog.
            EnvDTE.Project prj = ProjectFinder.GetSelectedProject(Parent.Dte);
            if (prj == null)
                throw new Exception("No VisualGDB project is active. Please use a command in the context menu, or select a compatible project in Solution Explorer first.");

            ExecuteForProject(Parent, prj, null);
        }

        /// <summary>
        /// The dispatcher filter is attached only while the modal properties window is running, so
        /// unhandled dispatcher exceptions in that time get logged. The finally block removes it on
        /// every path, including the early return for a non-project object.
        /// </summary>
        static public void ExecuteForProject(IdeCommandSet addIn, object objPrj, Type pageTypeToSelect = null)
        {
            try
            {
                Dispatcher.CurrentDispatcher.UnhandledExceptionFilter += CurrentDispatcher_UnhandledExceptionFilter;

                var prj = objPrj as EnvDTE.Project;
                if (prj == null)
                    return;

                // Hosts that are property sheet containers show their own properties UI. Every
                // other project gets ProjectPropertiesWindow3 and the post-save refresh below.
                if ((prj.Object as VirtualProjectNode)?.HostProject is ReferencedPropertySheetContainer container)
                    container.ShowProperties(pageTypeToSelect, false);
                else
                {
                    // The project file path is used below as the key for invalidating language
                    // service settings.
                    string fileName = prj.FullName;
                    var wnd = new VisualGDB.Common_GUI.WPF.ProjectPropertiesWindow3(addIn.WrapProject(prj, true), pageTypeToSelect);
                    wnd.ShowDialogWithDefaultParent();
                    //Not simply using the result of ShowDialog() since the use can close the window in a different way, but decide to save properties.
                    if (wnd.SaveAttempted)
                    {
                        // After a save attempt, the startup state, language service settings and
                        // debug session hub are told to refresh for this project, so they don't
                        // keep the old settings.
                        addIn.RefreshStartupState();
                        addIn.PackageCommon.InvalidateLangaugeServiceSettingsForProject(fileName);
                        addIn.DebugSessionHub.InvalidateProject(prj);
                    }
                    // Delayed actions run whether or not a save was attempted.
                    wnd.InvokeDelayedActions();
                }
            }
            catch (Exception ex)
            {
                Dialogs2.ShowMessageBoxError(ex);
            }
            finally
            {
                Dispatcher.CurrentDispatcher.UnhandledExceptionFilter -= CurrentDispatcher_UnhandledExceptionFilter;
            }
        }

        /// <summary>
        /// Only logs the exception. The event args are left unchanged, so dispatching goes on as it
        /// would without the filter.
        /// </summary>
        private static void CurrentDispatcher_UnhandledExceptionFilter(object sender, DispatcherUnhandledExceptionFilterEventArgs e)
        {
            var ex = e?.Exception;
            if (ex != null)
                Diagnostics2.Log.Error(ex, "unhandled exception in properties window");
        }
    }

    private class GDBStartupProjectProperties : BuildTracker
    {
        public GDBStartupProjectProperties(IdeCommandSet parent) : base(parent, BuildTracker.CommandCategory.Properties, false, CommandIds.StartupProjectProperties, "{F1536EF8-92EC-443C-9ED7-FDADF150DA82}")
        {
            RecomputeVisibility = true;
        }
        public override void Execute()
        {
            // Does nothing when no solution is open or there is no startup project. The startup
            // project is passed as an object, and ExecuteForProject returns quietly if it isn't an
            // EnvDTE.Project.
            if (Parent.Dte.Solution == null || !Parent.Dte.Solution.IsOpen)
                return;

            if (Parent.StartupProject == null)
                return;

            GDBProjectProperties.ExecuteForProject(Parent, Parent.StartupProject, null);
        }
    }

    private class ConvertProjectToMSBuild : CommandBase2
    {
        IdeCommandSet Instance;
        public ConvertProjectToMSBuild(IdeCommandSet parent) : base(parent.PackageCommon, CommandId.ConvertVsProjectToMSBuild)
        {
            Instance = parent;
        }
        public override void Execute(object obj)
        {
            try
            {
                // The context object is cast directly. A non-project object throws a cast
                // exception, which ends up in the same error box as a conversion failure.
                MSBuildProjectConverter.ConvertProject(Instance.WrapProject((EnvDTE.Project)obj, true));
            }
            catch (Exception ex)
            {
                Dialogs2.ShowMessageBoxError(ex);
            }
        }

        protected override bool IsVisible(object contextObj, ref bool enabled)
        {
            return false;
        }
    }

    private class OpenSerialTerminalContext : CommandBase2
    {
        readonly IdeCommandSet _Instance;
        public OpenSerialTerminalContext(IdeCommandSet parent) : base(parent.PackageCommon, CommandId.OpenSerialUartInPropertiesContext)
        {
            _Instance = parent;
        }
        /// <summary>
        /// Uses the project's stored terminal settings. When there are none, the user picks a COM
        /// port. If auto-open is chosen, the new serial settings are saved into the project;
        /// otherwise the terminal opens with no project attached.
        /// </summary>
        public override void Execute(object obj)
        {
            try
            {
                // The settings are opened for editing so a new terminal configuration can be saved
                // inside the same using block.
                using (var settings = _Instance.WrapProject(obj as EnvDTE.Project ?? throw new Exception("Not a project object"), true).OpenSettingsFileForEditing(true))
                {
                    var termSettings = settings.GetSettings().DeviceTerminalSettings;
                    var termProject = settings.GetSettings();

                    if (termSettings == null)
                    {
                        var result = VisualGDB.Common_GUI.WPF.COMPortSelectionWindow.Run("Please select a COM port to open:", true);
                        termSettings = new VisualGDB.DeviceTerminalSettingsEx() { Connection = new DeviceTerminalSettings.ConnectionSettings.Serial() { ComPortName = result.Port } };
                        if (result.AutoOpen)
                        {
                            settings.GetSettings().DeviceTerminalSettings = termSettings;
                            settings.Save();
                        }
                        else
                            termProject = null;
                    }
                    ExtensionHost.ServiceLocator.GetManager().OpenDeviceTerminal(termSettings, termProject, null, null);
                }
            }
            catch (Exception err)
            {
                Dialogs2.ReportException(err, true);
            }
        }
        protected override bool IsVisible(object contextObj, ref bool enabled)
        {
            // The edition check is assigned to enabled and also returned, so the command is hidden
            // and disabled together.
            return enabled = EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false);
        }
    }

    private class GDBContextProjectProperties : CommandBase2
    {
        IdeCommandSet Instance;
        public GDBContextProjectProperties(IdeCommandSet parent) : base(parent.PackageCommon, CommandId.GDBContextProjectProperties)
        {
            Instance = parent;
        }

        public override void Execute(object obj)
        {
            GDBProjectProperties.ExecuteForProject(Instance, obj, null);
        }

        protected override bool IsVisible(object contextObj, ref bool enabled)
        {
            // Holding Shift always shows the command. Otherwise it needs an existing generated
            // settings file or an Android project kind. Any exception while checking makes the
            // command visible.
            if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) != 0)
                return true;

            try
            {
                var prj = contextObj as EnvDTE.Project;
                if (prj == null)
                    return false;

                string settingsFile = ProjectFinder.GetProjectGeneratedFileName(prj, false, null).FilePath;
                if (!string.IsNullOrEmpty(settingsFile) && File.Exists(settingsFile))
                    return true;

                if (ProjectKindDetector.TryGetAndroidKind(prj, out ProjectKind type))
                    return true;

                return false;
            }
            catch
            {
                return true;
            }
        }
    }

    private class ContextSSHConsole : CommandBase2
    {
        IdeCommandSet Instance;
        readonly MenuActions _Type;
        readonly VisualGDB.VisualGDBSettings.CommonSettings.ProjectScopeFilter _Scope;

        /// <summary>
        /// Both constructors set the same fields and differ only in the kind of command id they
        /// pass to the base class.
        /// </summary>
        public ContextSSHConsole(IdeCommandSet parent, CommandId cmd, MenuActions type, VisualGDB.VisualGDBSettings.CommonSettings.ProjectScopeFilter scope) : base(parent.PackageCommon, cmd)
        {
            Instance = parent;
            _Type = type;
            _Scope = scope;
        }

        public ContextSSHConsole(IdeCommandSet parent, CommandGroup cmd, MenuActions type, VisualGDB.VisualGDBSettings.CommonSettings.ProjectScopeFilter scope) : base(parent.PackageCommon, cmd)
        {
            Instance = parent;
            _Type = type;
            _Scope = scope;
        }

        public override void Execute(object obj)
        {
            // Uses only the first project in the scope. MenuActions.BuildHost picks the build host
            // and its terminal policy; every other value picks the debug host and the
            // target-terminal policy.
            var ctx = Instance.DebugSessionHub.GetProjects(_Scope).FirstOrDefault()?.GetBuildContext(false) ?? throw new Exception("Failed to obtain the project context");
            RemoteHostSettings host = _Type == MenuActions.BuildHost ? ctx.BuildHost : ctx.DebugHost;
            ExtensionHost.ServiceLocator.GetManager().OpenSSHTerminal(host, new TerminalLocation.HomeLocation(_Type == MenuActions.BuildHost ? ctx.ShouldShowBuildHostTerminal() : TerminalPolicy.ShouldShowSSHTerminalDialogAfterCommand(ctx.GetTargetTerminalSettings())), ctx.DebugHook);
        }
        protected override bool IsVisible(object contextObj, ref bool enabled)
        {
            // The menu text is rewritten with the host name each time visibility is computed. The
            // command is hidden unless the first project in scope has Linux settings with a valid
            // host.
            if (Instance.DebugSessionHub.GetProjects(_Scope).FirstOrDefault()?.Settings?.Project is LinuxProjectSubsystemSettings linux)
            {
                var host = _Type == MenuActions.BuildHost ? linux.BuildHost : linux.DeploymentHost;
                if (RemoteHostSettings.IsValid(host))
                {
                    Text = "Open Smart Terminal for " + host.HostName;
                    return true;
                }
            }
            return false;
        }
    }

    private class ShowIntelliSenseErrorsCommand : CommandBase2
    {
        IdeCommandSet Instance;
        public ShowIntelliSenseErrorsCommand(IdeCommandSet parent) : base(parent.PackageCommon, CommandId.ShowIntelliSenseErrorsCommand)
        {
            Instance = parent;
            // Starts checked. Each execution flips Checked and pushes the new value to the C++
            // language service if one exists; without the service only Checked changes.
            this.Checked = true;
        }

        public override void Execute(object obj)
        {
            var nv = this.Checked = !this.Checked;
            var svc = Instance.PackageCommon.GetCppLanguageServiceInstance();
            if (svc != null)
                svc.ShowIntelliSenseErrors = nv;
        }

        protected override bool IsVisible(object contextObj, ref bool enabled)
        {
            try
            {
                var prj = ProjectFinder.GetSelectedProject(Instance.Dte);
                if (prj == null)
                    return false;

                // VcProjectMarker projects are always eligible. Unlike the properties command, an
                // exception here hides the command.
                if (prj is VcProjectMarker)
                    return true;

                string settingsFile = ProjectFinder.GetProjectGeneratedFileName(prj, false, null).FilePath;
                if (!string.IsNullOrEmpty(settingsFile) && File.Exists(settingsFile))
                    return true;

                if (ProjectKindDetector.TryGetAndroidKind(prj, out ProjectKind type))
                    return true;

                return false;
            }
            catch
            {
                return false;
            }
        }
    }

    internal class StepOverInterrupts : CommandBase2
    {
        DebugSession _SessionWrapper;
        IdeCommandSet Instance;
        public StepOverInterrupts(IdeCommandSet parent) : base(parent.PackageCommon, CommandId.StepOverInterrupts)
        {
            Instance = parent;
            Checked = true;
        }
        /// <summary>
        /// Setting the session moves the change handler from the old session to the new one.
        /// Removal uses a new delegate over the same method and instance, which compares equal to
        /// the one that was added. The direct call at the end syncs Checked right away, and a null
        /// session makes it false.
        /// </summary>
        public DebugSession SessionWrapper
        {
            get => _SessionWrapper;
            set
            {
                var old = _SessionWrapper;
                if (old != null)
                    old.RemoveStepOverInterruptsChangedHandler(new EventHandler(Value_StepOverInterruptsChanged));
                _SessionWrapper = value;
                value?.AddStepOverInterruptsChangedHandler(new EventHandler(Value_StepOverInterruptsChanged));
                Value_StepOverInterruptsChanged(null, null);
            }
        }

        private void Value_StepOverInterruptsChanged(object sender, EventArgs e)
        {
            Checked = SessionWrapper?.GetStepOverInterruptsState() == true;
        }

        public override void Execute(object obj)
        {
            // Reads the live state from the session, inverts it, and writes the result to both the
            // session and Checked. With no session, nothing happens.
            var wrapper = SessionWrapper;
            if (wrapper != null)
                wrapper.SetStepOverInterruptsState(Checked = !wrapper.GetStepOverInterruptsState());
        }

        protected override bool IsVisible(object contextObj, ref bool enabled)
        {
            // Visible only when the session's device interface reports SoC capabilities.
            return SessionWrapper?.Session?.DeviceInterface?.GetSoCCapabilities() != null;
        }
    }

    internal class RestartEmbeddedDevice : CommandBase2
    {
        /// <summary>
        /// The session is assigned from outside. The command is visible only when that session's
        /// device interface is a BareMetalDevice.
        /// </summary>
        public DebugSession SessionWrapper;
        IdeCommandSet Instance;
        public RestartEmbeddedDevice(IdeCommandSet parent) : base(parent.PackageCommon, CommandId.RestartEmbeddedDevice)
        {
            Instance = parent;
        }

        public override void Execute(object obj)
        {
            SessionWrapper?.RestartDevice();
        }

        protected override bool IsVisible(object contextObj, ref bool enabled)
        {
            return SessionWrapper?.Session?.DeviceInterface is BareMetalDevice;
        }
    }

    private partial class ImportFolderRecursively : CommandBase2
    {
        IdeCommandSet Instance;

        public ImportFolderRecursively(IdeCommandSet parent) : base(parent.PackageCommon, CommandId.ImportFolderRecursively)
        {
            Instance = parent;
        }

        /// <summary>
        /// Returns true when the item's "Filter" property is non-blank after trimming. If the query
        /// fails, the error is logged and defaultValue (true) is returned, which stops the upward
        /// walks in Execute.
        /// </summary>
        bool IsTopLevelFilter(EnvDTE.ProjectItem folder, bool defaultValue = true)
        {
            try
            {
                return (folder.Properties.Item("Filter")?.Value?.ToString()?.Trim()?.Length ?? 0) > 0;
            }
            catch (Exception ex)
            {
                Diagnostics2.Log.Error(ex, "failed to query VCFilter properties");
                return defaultValue;
            }
        }

        public override void Execute(object obj)
        {
            try
            {
                if (!EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
                    throw new Exception("Your edition of VisualGDB does not support custom project features.");

                EnvDTE.Project dteProject;
                EnvDTE.ProjectItem dteProjectItem;
                RemoteHostSettings options = null;
                // Accepts a project or a project item. For an item, the containing project is
                // used; any other object ends the command silently.
                if (obj is EnvDTE.Project)
                {
                    dteProject = (EnvDTE.Project)obj;
                    dteProjectItem = null;
                }
                else if (obj is EnvDTE.ProjectItem)
                {
                    dteProjectItem = (EnvDTE.ProjectItem)obj;
                    dteProject = dteProjectItem.ContainingProject;
                }
                else
                    return;

                var settingsFile = ProjectDescriptor.FromGeneratedFile(ProjectFinder.GetProjectGeneratedFileName(dteProject, false, null));
                var prj = new IntegrationTestContext(Instance, dteProject);
                // The build host is read from the project settings when they load. Any failure is
                // swallowed and options stays null.
                if (settingsFile.SettingsFileExists)
                {
                    try
                    {
                        using (var ctx = new SessionContext2(SettingsLoader.Load(settingsFile), null, LaunchOptionsFactory.CreateForProject(prj, false)))
                            options = ctx.BuildHost;
                    }
                    catch
                    {
                    }
                }

                var prefix = "";
                if (dteProjectItem != null)
                {
                    // Builds a relative path from the clicked item up to the nearest filter item.
                    // For item b inside folder a inside a filter root, p=b gives "b", p=a gives
                    // Path.Combine("a","b"), and the root breaks the loop.
                    for (EnvDTE.ProjectItem p = dteProjectItem; p != null; p = p.Collection.Parent as EnvDTE.ProjectItem)
                    {
                        if (IsTopLevelFilter(p))
                            break;

                        prefix = Path.Combine(p.Name, prefix);
                    }
                }

                var result = VisualGDB.Common_GUI.WPF.FolderImportWindow.Run(options, Path.GetDirectoryName(dteProject.FullName), prefix, null);
                VirtualDirRecord root = result.Contents;
                // When an extra node name is given, the imported contents become a child with that
                // name under a new "(root)" node.
                if (!String.IsNullOrEmpty(result.ExtraNodeName))
                {
                    root.ShortName = result.ExtraNodeName;
                    root = new VirtualDirRecord() { Subdirs = new List<VirtualDirRecord>() { root }, ShortName = "(root)" };
                }
                // Wraps the tree once per enclosing folder up to the filter item, so the merge
                // lands at the clicked location. Clicking b inside a gives (root) > a > b >
                // contents.
                for (; dteProjectItem != null; dteProjectItem = dteProjectItem.Collection.Parent as EnvDTE.ProjectItem)
                {
                    if (IsTopLevelFilter(dteProjectItem))
                        break;

                    root.ShortName = dteProjectItem.Name;
                    root = new VirtualDirRecord() { Subdirs = new List<VirtualDirRecord>() { root }, ShortName = "(root)" };
                }
                // The whole merge happens inside one edit context whose label is built from the
                // root record.
                using (var ctx = prj.CreateEditContext(string.Format("Importing {0}", root)))
                    root.MergeIntoEditableProject(ctx, true, result.BypassRootFilters);
                // Takes the project object from the context after the merge, and this object is
                // used to locate the per-configuration settings files.
                dteProject = (EnvDTE.Project)prj.ProjectObject;

                // Used as a case-insensitive set of directories, and only the keys are read. When
                // auto-includes are on, FillIncludeDirsRecursively fills it from root; if it stays
                // empty, no configuration is touched.
                var includeDirs = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);

                if (result.AutoAddIncludes)
                    FillIncludeDirsRecursively(includeDirs, root);

                if (includeDirs.Count > 0)
                {
                    foreach (var c in prj.Configurations)
                    {
                        // Each configuration's own settings file is checked. Configurations
                        // without one are skipped, and the rest get the directories set and saved.
                        var settingsFile2 = ProjectDescriptor.FromGeneratedFile(ProjectFinder.GetProjectGeneratedFileName(dteProject, false, c.GetConfigurationId().GetName()));
                        if (settingsFile2.SettingsFileExists)
                        {
                            using (var ctx = new SessionContext2(SettingsLoader.Load(settingsFile2), null, LaunchOptionsFactory.CreateForProject(prj, false)))
                            {
                                ctx.SetAutodiscoveredDirectories(includeDirs.Keys.Select(d => ctx.DescribeDirectoryForAutoDiscovery(d)), c, true);
                                ctx.SaveSettings(prj, null);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Dialogs2.ReportException(ex, true);
            }
        }
    }
}
