/*
 * Starts a profiling session for a project, by default the startup project. After an edition check
 * and launch option resolution, the project's settings file must exist. A path context then
 * decides the flow: embedded projects verify remote executable access and show
 * NewProfilingSessionWindow, Linux projects show NewLinuxProfilingSessionWindow, and any other
 * type fails. The chosen settings are saved to the project, then either the Callgrind profiler
 * runs or the debugger host is launched. CommandInstance holds the last constructed instance so
 * other code can call DoExecute with a specific project.
 */
using System;
using EnvDTE;
using LanlaLix;
using VisualGDB;
using VisualGDB.WPF.Profiler;

partial class AddIn
{
    internal class LaunchPerformanceSession : CommandBase3
    {
        public static LaunchPerformanceSession CommandInstance { get; private set; }

        /// <summary>
        /// A vsVersion of 9 selects the legacy command group, and 10 or higher selects
        /// ProfileProject.
        /// </summary>
        public LaunchPerformanceSession(AddIn parent, int vsVersion)
            : base(parent, CommandBase3.VisibilityRule.ProfilableProject, false,
                vsVersion > 9 ? CommandGroup.ProfileProject : CommandGroup.ProfileProjectLegacy, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}")
        {
            CommandInstance = this;
        }

        public override void Execute()
        {
            DoExecute(null);
        }

        public void DoExecute(Project prj)
        {
            if (!EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
            {
                ErrorReporter.ShowMessage("Profiling is only supported in Custom and Ultimate editions of VisualGDB");
                return;
            }

            // This lookup sits outside every try, so its exception propagates out of DoExecute.
            prj = prj ?? ProjectLocator.GetStartupProjectOrThrow(Instance.Dte2);

            GDBSessionLaunchOptions options;
            try { options = LaunchOptionsResolver.GetLaunchOptions(Instance, prj, null); }
            catch (Exception ex) { ErrorReporter.ReportException(ex); return; }

            if (!options.MainSettingsFile.SettingsFileExists) { ErrorReporter.ShowMessage("Cannot determine VisualGDB settings file for the startup project"); return; }

            var iprj = Instance.WrapProject(prj, true);
            string sessionDir;
            LanlaLixSettings newSettings = null;
            // The settings object wraps the whole try and is disposed on every exit path,
            // including early returns.
            using (var settings = iprj.OpenSettings(false))
                try
                {
                    using (var ctx = new PathSegments(settings.ProjectSettings, null, null, PathSegments.ContextKind.Default, ContextFlags.Default, LaunchSettingsFactory.CreateProjectInfo(iprj, settings.ProjectSettings), null))
                    {
                        if (ctx.GetSubsystem<EmbeddedProject>(false) != null)
                        {
                            // A false result stops profiling, with no further message from this
                            // method.
                            if (!ProfilingHelpers.VerifyRemoteExecutableAccessibility(ctx, iprj, settings, out sessionDir))
                                return;

                            var wnd = new NewProfilingSessionWindow(ProfilingHelpers.UploadExtraSamplesIfNeeded(iprj, true), sessionDir);
                            // When the window reports no relocations, rebasing switches to
                            // automatic detection, settings are marked dirty and the project is
                            // cleaned so that a rebuild uses the new mode.
                            wnd.HandleNoRelocationsFound += () =>
                            {
                              ctx.SetRebasingMode(RebasingMode.DetectAutomatically, null);
                              settings.MarkDirty();
                              ctx.Cleanup(iprj, null);
                              ErrorReporter.ShowMessage("Project settings changed. Please build your project again.");
                              return true;
                            };

                            // Closing the dialog without confirming ends the command with nothing
                            // saved.
                            if (AppHost.ShowDialog(wnd) != true)
                                return;
                            newSettings = wnd.Controller.Settings;
                        }
                        else if (ctx.GetSubsystem<LinuxProjectSubsystem>(false) != null)
                        {
                            // For Linux, missing uploaded settings fall back to a fresh
                            // LanlaLixSettings.
                            var wnd = new NewLinuxProfilingSessionWindow(ProfilingHelpers.UploadExtraSamplesIfNeeded(iprj, false) ?? new LanlaLixSettings());
                            if (AppHost.ShowDialog(wnd) != true)
                                return;
                            newSettings = wnd.Controller.Settings;
                        }
                        else
                            throw new System.Exception("Don't know how to profile the current project type");
                    }

                    // The chosen settings and the default session folder are copied into options
                    // only when the edition check passes. The save below uses
                    // options.ProfilingSettings either way.
                    if (EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
                    {
                        options.ProfilingSettings = newSettings;
                        options.ProfilingSettings.SessionFileDirectory = ProfilingHelpers.GetDefaultSessionStorageFolder(iprj);
                    }
                    ProfilingHelpers.SaveProfilingSettingsToProject(iprj, options.ProfilingSettings);
                    // Only Linux mode ProfileWithoutDebugging runs Callgrind directly. Embedded
                    // sessions, whose Linux part may be null, take the debugger path.
                    if (newSettings.Linux?.Mode == LinuxProfilingMode.ProfileWithoutDebugging)
                        CallgrindProfiler.RunProfiling(settings.ProjectSettings, options);
                    else
                        Instance.launchGDBPlatformsDebuggerHost(options, false);

                }
                catch (Exception ex)
                {
                    ErrorReporter.ReportException(ex);
                    return;
                }
        }
    }
}
