/*
 * Wires Visual Studio menu, context-menu and toolbar commands to project import, configuration
 * creation, debug-session launch and settings windows, as classes nested in the AddIn class.
 * Context commands derive from ContextCommandBase: they receive the selected EnvDTE project or
 * project item and decide per object whether to show. Menu commands derive from CommandBase3, run
 * a parameterless Execute, and reach the add-in through Instance. Many commands first check an
 * edition through EditionChecker, then show a dialog, and pass the resulting
 * GDBSessionLaunchOptions to launchGDBPlatformsDebuggerHost. Most of them send failures to
 * ErrorReporter instead of letting them escape. BuildToolbarCommand reads and writes the program
 * arguments of the active project context and keeps the previous values as a most-recent-first
 * suggestion list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Services;
using ZalmeZa.Commands;
using VisualGDB;
using VisualGDB.Add_In;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Common_GUI.Configuration_editors;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Common_GUI.WPF.QuickDebug;
using VisualGDB.GUI.WPF;
using VisualGDB.Interfaces.Plugins;
using VisualGDBProjectHelpers;
using CppProjectEngine.Interfaces;

internal partial class AddIn : StartupProjectController, IDisposable
{
    private partial class ImportFolderRecursively : ContextCommandBase
    {
        /// <summary>
        /// Takes the project from the context object and reads the build host from its launch
        /// settings when a settings file exists. It computes the selected filter's path below the
        /// top-level filter and runs the folder import window. The imported tree is then wrapped so
        /// that merging at the project root recreates the selected filter chain. Finally, if
        /// requested, the folders holding the imported headers become include directories in every
        /// configuration that has its own settings file.
        /// </summary>
        public override void Execute(object obj)
        {
            try
            {
                // The edition check throws rather than returning, so its message goes through the
                // same ReportException call at the end as any other failure.
                if (!EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
                    throw new Exception("Your edition of VisualGDB does not support custom project features.");

                EnvDTE.Project project;
                EnvDTE.ProjectItem projectItem;

                // Stays null when no settings file exists or loading it fails, and the import
                // window then receives a null host.
                RemoteHostSettings loadedHostSettings = null;

                // The command can be invoked on the project node or on an item below it; any other
                // context object makes Execute return without doing anything.
                if (obj is EnvDTE.Project)
                {
                    project = (EnvDTE.Project)obj;
                    projectItem = null;
                }
                else if (obj is EnvDTE.ProjectItem)
                {
                    projectItem = (EnvDTE.ProjectItem)obj;
                    project = projectItem.ContainingProject;
                }
                else
                    return;

                // This lookup passes a null configuration name. The per-configuration lookups
                // further down pass each configuration's NameIncludingPlatform instead.
                var psFile = LaunchSettings.ToSettingsFileInfo(ProjectLocator.GetLaunchSettings(project, false, null));
                var wrapper = new EnvProjectWrapper(Instance, project);
                if (psFile.SettingsFileExists)
                {
                    // The empty catch makes a failure to read the host settings non-fatal, so the
                    // import still runs, only without a host.
                    try
                    {
                        using (var ctx = new PathSegments(ProjectFileHelper.LoadSettings(psFile), null, null, PathSegments.ContextKind.Default, ContextFlags.None, LaunchSettingsFactory.CreateProjectInfo(wrapper, false), null))
                        {
                            loadedHostSettings = ctx.BuildHost;
                        }
                    }
                    catch
                    {
                    }
                }

                string pathInProject = "";
                if (projectItem != null)
                {
                    // Collection.Parent cast as ProjectItem becomes null once the parent is the
                    // project itself, which ends the walk at the project root even when no
                    // top-level filter is met.
                    for (var ProjectItem = projectItem; ProjectItem != null; ProjectItem = ProjectItem.Collection.Parent as EnvDTE.ProjectItem)
                    {
                        if (IsTopLevelFilter(ProjectItem, true))
                            break;
                        pathInProject = Path.Combine(ProjectItem.Name, pathInProject);
                    }
                }

                // The import window starts from the directory containing the project file,
                // together with the in-project path computed above.
                var result = VisualGDB.Common_GUI.WPF.FolderImportWindow.Run(loadedHostSettings, Path.GetDirectoryName(project.FullName), pathInProject, null);
                GalleRio.VirtualDirRecord importedDir = result.Contents;

                // When the window returns an extra node name, the imported contents are renamed to
                // it and placed under a new "(root)" node, adding one level to the tree.
                if (!string.IsNullOrEmpty(result.ExtraNodeName))
                {
                    importedDir.ShortName = result.ExtraNodeName;
                    importedDir = new GalleRio.VirtualDirRecord()
                    {
                        Subdirs = new List<GalleRio.VirtualDirRecord>() { importedDir },
                        ShortName = "(root)"
                    };
                }

                while (projectItem != null)
                {
                    if (IsTopLevelFilter(projectItem, true))
                        break;
                    importedDir.ShortName = projectItem.Name;
                    importedDir = new GalleRio.VirtualDirRecord()
                    {
                        Subdirs = new List<GalleRio.VirtualDirRecord>() { importedDir },
                        ShortName = "(root)"
                    };

                    projectItem = projectItem.Collection.Parent as EnvDTE.ProjectItem;
                }

                // The merge runs inside an edit context opened on the wrapper, labelled with the
                // string form of the final wrapped record.
                using (var ctx = wrapper.CreateEditContext(string.Format("Importing {0}", importedDir)))
                    importedDir.MergeIntoEditableProject(ctx, true, result.BypassRootFilters);

                // project is re-read from the wrapper after the edit, and this value is the one
                // used for the per-configuration settings lookups below.
                project = (EnvDTE.Project)wrapper.NativeProject;

                // Used as a set: only the keys matter. The case-insensitive comparer merges paths
                // that differ only by letter case.
                Dictionary<string, bool> allDirs = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
                if (result.AutoAddIncludes)
                    FillIncludeDirsRecursively(allDirs, importedDir);

                // Empty when AutoAddIncludes is off or no header files were imported, so in those
                // cases no configuration is touched.
                if (allDirs.Count > 0)
                {
                    foreach (ConfigurationBase cfg in wrapper.Configurations)
                    {
                        // Configurations without their own settings file are skipped entirely and
                        // receive no include directories.
                        var ps = LaunchSettings.ToSettingsFileInfo(ProjectLocator.GetLaunchSettings(project, false, cfg.Store.NameIncludingPlatform));

                        if (ps.SettingsFileExists)
                        {
                            var target = new BuildTarget3(wrapper.FullName, wrapper.VcProject);
                            using (var ctx = new ProjectConfiguration(ProjectFileHelper.LoadSettings(ps), null, DebugInfoBuilder.GetPropertyEditingInfo(target), false, null, ContextFlags.None, null))
                            {
                                // Each collected directory goes through DiscoverDirectory and is
                                // saved against this configuration's project descriptor.
                                // EditProject then applies the change to the target while the
                                // context is still open.
                                ctx.SaveDiscoveredDirectories(allDirs.Keys.Select(d => ctx.DiscoverDirectory(d)), target.GetProjectDescriptor(cfg.Store.NameIncludingPlatform, true), true);
                                ctx.EditProject(target, null);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportException(ex);
            }
        }

        /// <summary>
        /// Depth-first walk that records the directory of every header's FSPath. A null record,
        /// header list or subdirectory list is skipped. Example: "C:\p\inc\a.h" and "C:\p\INC\b.h"
        /// yield a single key, because the dictionary ignores case.
        /// </summary>
        private static void FillIncludeDirsRecursively(Dictionary<string, bool> includeDirs, GalleRio.VirtualDirRecord dir)
        {
            if (dir?.HeaderFiles != null)
            {
                foreach (var file in dir.HeaderFiles)
                    includeDirs[Path.GetDirectoryName(file.FSPath)] = true;
            }

            if (dir?.Subdirs != null)
            {
                foreach (var sub in dir.Subdirs)
                    FillIncludeDirsRecursively(includeDirs, sub);
            }
        }

        /// <summary>
        /// Hidden without the Custom edition. Otherwise the command shows only for .vcxproj and
        /// .vcproj projects, and it still shows when reading the project's path throws, because the
        /// catch returns true.
        /// </summary>
        protected override bool IsVisible(object contextObj, ref bool enabled)
        {
            if (!EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
                return false;

            try
            {
                EnvDTE.Project project;
                if (contextObj is EnvDTE.Project)
                    project = (EnvDTE.Project)contextObj;
                else if (contextObj is EnvDTE.ProjectItem)
                    project = ((EnvDTE.ProjectItem)contextObj).ContainingProject;
                else
                    return false;

                // ToLower makes the comparison case-insensitive, so "App.VCXPROJ" matches
                // ".vcxproj".
                string ext = Path.GetExtension(project.FullName).ToLower();
                if (ext == ".vcxproj" || ext == ".vcproj")
                    return true;
                return false;
            }
            catch
            {
                return true;
            }
        }
    }

    /// <summary>
    /// Opens the log file kept beside the project's settings file, which has the same path with a
    /// .log extension.
    /// </summary>
    private class GDBContextViewLog : ContextCommandBase
    {
        private AddIn Instance;
        public GDBContextViewLog(AddIn parent) : base(parent.Package, PkgCmdId.cmdidGDBContextViewLog, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}")
        {
            this.Instance = parent;
        }
        public override void Execute(object obj)
        {
            try
            {
                // obj is cast with as, so a context object that is not a project is passed on as
                // null.
                var project = ProjectLocator.GetLaunchSettings(obj as EnvDTE.Project, false, null);
                var buildPath = project.settingsFilePath;
                if (buildPath == null)
                    return;
                // Path.ChangeExtension replaces only the last extension. For example,
                // "C:\p\app.settings" becomes "C:\p\app.log".
                string logFile = Path.ChangeExtension(buildPath, ".log");
                if (!File.Exists(logFile))
                    throw new Exception(logFile + " does not exist.");

                (AppHost.ActionRunner as ServiceHost)?.GetServices()?.ConsoleFocusService.OpenDocument(logFile, -1, -1, OpenDocumentFlags.None);
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportException(ex);
            }
        }

        /// <summary>
        /// Holding Shift shows the command unconditionally. Otherwise it shows only when the log
        /// file exists, and any exception hides it.
        /// </summary>
        protected override bool IsVisible(object contextObj, ref bool enabled)
        {
            if ((Control.ModifierKeys & Keys.Shift) != 0)
                return true;
            try
            {
                var project = ProjectLocator.GetLaunchSettings(contextObj as EnvDTE.Project, false, null);
                var buildPath = project.settingsFilePath;
                if (buildPath == null)
                    return false;
                return File.Exists(Path.ChangeExtension(buildPath, ".log"));
            }
            catch { return false; }
        }
    }
    /// <summary>
    /// Decides visibility from the project's loaded settings through the abstract
    /// IsVisible(settings). The answer is cached per settings file path for 10 seconds, so repeated
    /// queries in that window skip reloading the settings.
    /// </summary>
    private abstract class CommandWithCachedVisibility : ContextCommandBase
    {
        /// <summary>
        /// One cached answer together with the local time at which it was computed.
        /// </summary>
        private struct CacheEntry
        {
            public bool IsVisible;
            public DateTime CheckTime;
        }
        protected readonly AddIn Instance;
        /// <summary>
        /// Keyed by settings file path with the default case-sensitive comparer. Entries are
        /// overwritten on recheck and never removed.
        /// </summary>
        private Dictionary<string, CacheEntry> _VisibilityCache = new Dictionary<string, CacheEntry>();
        public CommandWithCachedVisibility(AddIn parent, PkgCmdId id, string contextGuid) : base(parent.Package, id, contextGuid)
        {
            this.Instance = parent;
        }
        protected override bool IsVisible(object contextObj, ref bool enabled)
        {
            // The Shift override returns before the cache is consulted or updated.
            if ((Control.ModifierKeys & Keys.Shift) != 0)
                return true;
            try
            {
                var project = contextObj as EnvDTE.Project;
                var psFile = ProjectLocator.GetLaunchSettings(project, false, null);

                if (psFile.settingsFilePath == null)
                    return false;

                CacheEntry ce;

                // Example: an entry checked at time T is returned unchanged for a query at T+7 s.
                // At T+11 s the settings are loaded again and the entry is replaced.
                if (_VisibilityCache.TryGetValue(psFile.settingsFilePath, out ce))
                {
                    var diff = DateTime.Now - ce.CheckTime;
                    if (diff.TotalSeconds < 10)
                        return ce.IsVisible;
                }

                bool isVisible = false;

                // A failure to load the settings, or in the subclass predicate, leaves isVisible
                // false, and that false is cached like any other result.
                try
                {
                    var settings = ProjectFileHelper.LoadSettings(LaunchSettings.ToSettingsFileInfo(psFile));
                    isVisible = IsVisible(settings);
                }
                catch { }

                _VisibilityCache[psFile.settingsFilePath] = new CacheEntry() { IsVisible = isVisible, CheckTime = DateTime.Now };
                return isVisible;
            }
            catch { return false; }
        }
        public abstract override void Execute(object obj);
        /// <summary>
        /// Subclass test on successfully loaded settings; it is called at most once per path per
        /// 10-second window.
        /// </summary>
        protected abstract bool IsVisible(VisualGDBProjectSettings2 settings);
    }
    /// <summary>
    /// Shows only for projects whose settings hold EmbeddedProjectSubsystemSettings. It then hands
    /// the project to the launch-without-debugging logic.
    /// </summary>
    private class ContextLaunchWithoutDebugging : CommandWithCachedVisibility
    {
        public ContextLaunchWithoutDebugging(AddIn parent) : base(parent, PkgCmdId.cmdidContextLaunchWithoutDebugging, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}")
        {
        }
        public override void Execute(object obj)
        {
            // The direct cast throws InvalidCastException if the context object is not an
            // EnvDTE.Project, and there is no catch here.
            LaunchGDBProjectWithoutDebugging.ExecuteForProject(Instance, (EnvDTE.Project)obj);
        }

        protected override bool IsVisible(VisualGDBProjectSettings2 settings)
        {
            return settings.Project is EmbeddedProjectSubsystemSettings;
        }
    }

    /// <summary>
    /// Shows only for projects with LinuxProjectSubsystemSettings. It asks for a dump file, locally
    /// or on the remote build machine, and starts a debug session on it.
    /// </summary>
    private class DebugCrashDump : CommandWithCachedVisibility
    {
        public DebugCrashDump(AddIn parent) : base(parent, PkgCmdId.cmdidDebugCrashDump, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}")
        {
        }

        public override void Execute(object obj)
        {
            try
            {
                var project = ProjectLocator.GetLaunchSettings(obj as EnvDTE.Project, false, null);
                string file = null;

                // The context is created with ContextFlags.CreationOnly and is used only to decide
                // where and how to browse for the dump.
                using (var ctx = new PathSegments(ProjectFileHelper.LoadSettings(LaunchSettings.ToSettingsFileInfo(project)), AppHost.ActionRunner.Connections, null, PathSegments.ContextKind.Default, ContextFlags.CreationOnly, null))
                {
                    // For remote projects the browser opens in the remote directory of the
                    // settings file. The local file name is mapped to its GDB-side path and then
                    // cut to its directory with UnixPath.
                    if (ctx.IsRemote)
                        file = AppHost.ShowRemoteFileDialog(ctx.BuildRunner, null, UnixPath.GetDirectoryName(ctx.CurrentSourceDirMapping.LocalSourcePathToGDBSourcePath(ctx.ProjectSettings.SavedFileName, ctx.BuildEnv, true)), null, FileDialogType.Open);
                    else
                    {
                        var dlg = new OpenFileDialog();
                        dlg.Filter = "Crash Dump Files|*.dmp|All Files|*.*";
                        dlg.FileName = "";
                        dlg.Title = "Locate Crash Dump File";

                        // The using disposes the dialog once ShowDialog returns, whatever the
                        // result.
                        using (dlg)
                            if (dlg.ShowDialog() == DialogResult.OK)
                                file = dlg.FileName;
                    }
                }

                // Cancelling either dialog leaves file null. That is turned into
                // OperationCanceledException and handed to ErrorReporter in the catch below.
                if (file == null)
                    throw new OperationCanceledException();

                // Launch options come from the same project, and a null result becomes an
                // exception with a readable message instead of failing on the next line.
                var options = LaunchOptionsResolver.GetLaunchOptions(Instance, (EnvDTE.Project)obj, null) ?? throw new NullReferenceException("Could not get launch options for the project");
                options.DebuggedDumpFile = file;
                Instance.launchGDBPlatformsDebuggerHost(options, false);
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportException(ex);
            }
        }

        protected override bool IsVisible(VisualGDBProjectSettings2 settings)
        {
            return settings.Project is LinuxProjectSubsystemSettings;
        }
    }

    /// <summary>
    /// Runs the quick-debug window, optionally saves the chosen preset, and records it as
    /// LastUsedPreset. It then launches a session with the preset and its saved file name.
    /// </summary>
    private class CustomGDBSession : CommandBase3
    {
        public CustomGDBSession(AddIn parent) : base(parent, CommandBase3.CommandPlacement.Tools, false, CommandGroup.cmdidCustomGDBSession, "{48EA4A80-F14E-4107-88FA-8D0016F30B9C}")
        {

        }
        public override void Execute()
        {
            (AppHost.ActionRunner as ServiceHost)?.GetServices()?.EnsureOutputPaneAccess();

            if (!EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
            {
                ErrorReporter.ShowError("You need to upgrade to the Custom Edition to use this feature");
                return;
            }

            var wnd = new QuickDebugWindow();
            // GetValueOrDefault treats a null dialog result the same as a cancel.
            if (!AppHost.ShowDialog(wnd).GetValueOrDefault())
                return;

            var preset = wnd.Controller.Preset;
            if (preset == null)
                return;

            if (wnd.Controller.SavePreset)
                preset.Save();

            // LastUsedPreset is updated whether or not the preset was saved.
            QuickDebugPreset.LastUsedPreset = preset;

            Instance.launchGDBPlatformsDebuggerHost(new VisualGDB.GDBSessionLaunchOptions()
            {
                QuickDebugPreset = preset, 
                PresetFileName = preset.SavedFileName
            }, false);
        }
    }

    /// <summary>
    /// Starts CMake with its debug server on the configured port, on the preset's host, and streams
    /// CMake's output to a pane. It then launches a debug session aimed at that host and port.
    /// </summary>
    private class QuickDebugCMake : CommandBase3
    {
        public QuickDebugCMake(AddIn parent) : base(parent, CommandBase3.CommandPlacement.Tools, false, CommandGroup.cmdidDebugViaCMake, "{48EA4A80-F14E-4107-88FA-8D0016F30B9C}")
        {

        }
        public override void Execute()
        {
            (AppHost.ActionRunner as ServiceHost)?.GetServices()?.EnsureOutputPaneAccess();

            if (!EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
            {
                ErrorReporter.ShowError("You need to upgrade to the Custom Edition to use this feature");
                return;
            }

            var wnd = new QuickDebugCMakeWindow();
            if (!AppHost.ShowDialog(wnd).GetValueOrDefault())
                return;

            var preset = wnd.Controller.Preset;
            // The same port value goes to the debugger parameters below and to the
            // --debug-server-port argument, so the two always agree.
            int port = AppHost.ActionRunner.Settings.CMake.CMakeDebuggerPort;
            var options = new VisualGDB.GDBSessionLaunchOptions()
            {
                CMakeQuickDebugPreset = preset,
                HighLevelParameters = new VisualGDB.GDBSessionLaunchOptions.CMakeDebugParameters
                {
                    Hostname = preset.RemoteHost?.HostName ?? "localhost",
                    Port = port
                }
            };

            var cmakeCommand = new CommandLineBuilders().CreateCMakeCommandLine(preset.Action, true);
            cmakeCommand.AppendArguments("--debug-server-port=" + port);

            // The connection is owned by CommandClient once the process has started, and it is
            // disposed when the session ends. If starting fails, it is disposed here and the
            // exception is rethrown, because Execute has no catch of its own.
            CommandRunner2 session = AppHost.ActionRunner.Connections.Connect(preset.RemoteHost, ConnectionMode.Command, null);

            var client = new CommandClient(session);

            try
            {
                session.StartProcessFromAction(client, cmakeCommand, VisualGDBExtensibility.CommandFlags.None);
            }
            catch
            {
                session.Dispose();
                throw;
            }

            ((ServiceHost)AppHost.ActionRunner).GetServices().launchGDBPlatformsDebuggerHost(options, false);
        }

        /// <summary>
        /// Line listener for the CMake process. It writes each received line to a general output
        /// pane and disposes the connection when the session terminates.
        /// </summary>
        class CommandClient : ILineListener
        {
            CommandRunner2 _Target;
            private readonly PaneScope _Stream;
            public CommandClient(CommandRunner2 target)
            {
                _Target = target;
                // The pane scope is opened once per client, and every line is written through it.
                _Stream = ((ServiceHost)AppHost.ActionRunner).GetServices().ConsoleFocusService.BeginPaneScope(PaneKind.General, true);
            }
            public void LineReceived(CommandChannel sender, SwitchState stream, string line)
            {
                _Stream?.WriteLine(line);
            }
            public void SessionTerminated(CommandChannel sender, int? exitCode)
            {
                // Disposal runs on a new thread, not inside the termination callback, and any
                // exception from Dispose is swallowed.
                new Thread(() =>
               {
                   try
                   {
                       _Target.Dispose();
                   }
                   catch
                   {
                   }
               }).Start();
            }
        }
    }

    /// <summary>
    /// Needs the Custom or the Ultimate edition. It makes sure the Android NDK is configured, then
    /// launches a session from the preset produced by the APK window.
    /// </summary>
    private class DebugCustomAPKFile : CommandBase3
    {
        public DebugCustomAPKFile(AddIn parent)
            : base(parent, CommandBase3.CommandPlacement.ToolsNoSolution, true, CommandGroup.cmdidDebugExistingAPKFile, "{48EA4A80-F14E-4107-88FA-8D0016F30B9C}")
        {

        }
        public override void Execute()
        {
            if (!EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false) &&
                        !EditionChecker.IsAvailable(EditionChecker.Edition.Ultimate, false))
            {
                ErrorReporter.ShowError("You need to upgrade to the Ultimate Edition to use this feature!");
                return;
            }

            if (!AndroidToolchainDetector.Instance.HasNdk)
            {
                if (ErrorReporter.AskYesNo("Android SDK/NDK paths are not set correctly. Do you want to set them now?"))
                {
                    new AndroidSettingsForm().ShowDialogTracked();
                }
                // Checked again after the settings form, so declining or leaving the paths invalid
                // ends the command quietly.
                if (!AndroidToolchainDetector.Instance.HasNdk)
                    return;
            }

            var customAPKRunWindow = new CustomApkWindow();
            if (customAPKRunWindow.ShowDialogTracked() != DialogResult.OK)
                return;

            var preset = customAPKRunWindow.GetPreset();
            if (preset == null)
                return;

            if (customAPKRunWindow.ShouldSavePreset())
                preset.Save();
            Instance.launchGDBPlatformsDebuggerHost(new VisualGDB.GDBSessionLaunchOptions()
            {
                AndroidQuickDebugPreset = preset
            }, false);
        }
    }

    /// <summary>
    /// Takes launch options that are not tied to any project and replaces their high-level
    /// parameters with tracing parameters before launching.
    /// </summary>
    private class StartTracingSession : CommandBase3
    {
        public StartTracingSession(AddIn parent) : base(parent, CommandBase3.CommandPlacement.Debug, false, CommandGroup.cmdidStartTracingSession, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}")
        {

        }
        public override void Execute()
        {
            (AppHost.ActionRunner as ServiceHost)?.GetServices()?.EnsureOutputPaneAccess();

            if (!EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
            {
                ErrorReporter.ShowError("You need to upgrade to the Custom Edition to use this feature");
                return;
            }

            var options = LaunchOptionsResolver.GetLaunchOptions(Instance, null, null);
            options.HighLevelParameters = new VisualGDB.GDBSessionLaunchOptions.TraceDebugParameters();
            ((ServiceHost)AppHost.ActionRunner).GetServices().launchGDBPlatformsDebuggerHost(options, false);
        }
    }
    /// <summary>
    /// AlwaysEnabled keeps the about command usable regardless of project state.
    /// </summary>
    private class AboutVisualGDB : CommandBase3
    {
        public AboutVisualGDB(AddIn parent) : base(parent, CommandBase3.CommandPlacement.Tools, false, CommandGroup.cmdidAboutVisualGDB, null)
        {
            this.AlwaysEnabled = true;
        }
        public override void Execute()
        {
            AboutWindowPresenter.ShowAbout();
        }
    }

    /// <summary>
    /// Opens the remote source cache window. ManageSourceCacheToolbar opens the same window from a
    /// toolbar button.
    /// </summary>
    private class ManageSourceCache : CommandBase3
    {
        public ManageSourceCache(AddIn parent) : base(parent, CommandBase3.CommandPlacement.Settings, false, CommandGroup.cmdidManageSourceCache, null)
        {

        }
        public override void Execute()
        {
            new RemoteSourceCacheWindow().ShowDialogTracked();
        }
    }

    /// <summary>
    /// Opens the grouped saved-host manager. ManageSavedHostsToolbar does the same from a toolbar
    /// button id.
    /// </summary>
    private class ManageSavedHosts : CommandBase3
    {
        public ManageSavedHosts(AddIn parent) : base(parent, CommandBase3.CommandPlacement.Settings, false, CommandGroup.cmdidManageSSHHosts, null)
        {

        }
        public override void Execute()
        {
            new GroupedSSHHostManagerWindow().ShowDialogTracked();
        }
    }

    private class ManageSavedHostsToolbar : CommandBase3
    {
        public ManageSavedHostsToolbar(AddIn parent) : base(parent, CommandBase3.CommandPlacement.Settings, false, ToolbarCommandId.ManageSavedHostsButton, null)
        {

        }
        public override void Execute()
        {
            new GroupedSSHHostManagerWindow().ShowDialogTracked();
        }
    }

    private class ManageSourceCacheToolbar : CommandBase3
    {
        public ManageSourceCacheToolbar(AddIn parent) : base(parent, CommandBase3.CommandPlacement.Settings, false, ToolbarCommandId.ManageSourceCacheButton, null)
        {

        }
        public override void Execute()
        {
            new RemoteSourceCacheWindow().ShowDialogTracked();
        }
    }
    /// <summary>
    /// Opens the shared folders window from the settings placement, with no edition check.
    /// </summary>
    private class ManageSharedFolders : CommandBase3
    {
        public ManageSharedFolders(AddIn parent) : base(parent, CommandBase3.CommandPlacement.Settings, false, CommandGroup.cmdidManageSharedFolders, null)
        {

        }
        public override void Execute()
        {
            new SharedFoldersWindow().ShowDialogTracked();
        }
    }

    /// <summary>
    /// Initializes packages for the assembly that defines BoardSupportPackage before the package
    /// manager opens, with no filter and the default toolchain type.
    /// </summary>
    private class ManageEmbeddedTools : CommandBase3
    {
        public ManageEmbeddedTools(AddIn parent) : base(parent, CommandBase3.CommandPlacement.Tools, false, CommandGroup.cmdidManageEmbeddedTools, null)
        {
        }

        public override void Execute()
        {
            try
            {
                PackageBootstrapHelper.InitializePackage(typeof(BSPEngine.BoardSupportPackage).Assembly);
                AppHost.ShowDialog(new VisualGDB.GUI.WPF.PackageManagerWindow(null, default(FixedPackageFilter), default(BSPEngine.ToolchainType)));
            }
            catch (PackageUpgradeHelper.UpgradeCanceledException)
            {
            }
        }
    }

    /// <summary>
    /// Needs the Custom edition. Application settings are saved after the dialog closes, whatever
    /// the dialog returned.
    /// </summary>
    private class ManageTeamSettings : CommandBase3
    {
        public ManageTeamSettings(AddIn parent) : base(parent, CommandBase3.CommandPlacement.Team, false, CommandGroup.cmdidManageTeamSettings, null)
        {
        }

        public override void Execute()
        {
            if (!EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
            {
                ErrorReporter.ShowError("This feature requires the Custom edition or higher!");
                return;
            }

            AppHost.ShowDialog(new TeamSettingsWindow());
            AppHost.ActionRunner.Settings.Save();
        }
    }

    /// <summary>
    /// Gated on the AdvancedAnalysis edition, not on Custom like most commands here.
    /// </summary>
    private class ManageArduinoSettings : CommandBase3
    {
        public ManageArduinoSettings(AddIn parent) : base(parent, CommandBase3.CommandPlacement.Tools, false, CommandGroup.cmdidManageArduinoSettings, null)
        {
        }

        public override void Execute()
        {
            if (!EditionChecker.IsAvailable(EditionChecker.Edition.AdvancedAnalysis, false))
            {
                ErrorReporter.ShowError("Your product license to does not support this feature!");
                return;
            }

            ArduinoSettingsHelper.ShowSettings();
        }
    }

    /// <summary>
    /// Opens a user-chosen CSV file in the editor registered under CsvViewerPaneFactory's type
    /// GUID, using the primary logical view. The command shows only for CMake-mode projects with
    /// Linux settings.
    /// </summary>
    private class OpenCSVFile : CommandBase3
    {
        public OpenCSVFile(AddIn parent) : base(parent, CommandBase3.CommandPlacement.ProjectSpecific, false, CommandGroup.cmdidOpenCSVFile, null)
        {
        }

        public override void Execute()
        {
            if (!EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
            {
                ErrorReporter.ShowError("You need to upgrade to the Custom Edition to use this feature");
                return;
            }

            try
            {
                var dlg = new OpenFileDialog()
                {
                    Title = "Open a CSV file",
                    Filter = "CSV files|*.csv|All files|*.*"
                };

                if (dlg.ShowDialog() != DialogResult.OK)
                    return;

                // The open-document service is fetched from the package on every run.
                IVsUIShellOpenDocument service = Instance.Package.GetService<SVsUIShellOpenDocument, IVsUIShellOpenDocument>();
                Guid CSVEditorGuid = typeof(CsvViewerPaneFactory).GUID;
                Guid LOGVIEWID_Primary = VSConstants.LOGVIEWID_Primary;
                IVsWindowFrame WindowFrame;
                // ThrowOnFailure turns a failing HRESULT into an exception, which the catch below
                // reports. On success WindowFrame is the frame that gets shown.
                ErrorHandler.ThrowOnFailure(service.OpenDocumentViaProjectWithSpecific(dlg.FileName, 3u, ref CSVEditorGuid, null, ref LOGVIEWID_Primary, out Microsoft.VisualStudio.OLE.Interop.IServiceProvider ProviderServices, out IVsUIHierarchy Hierarchy, out uint ItemID, out WindowFrame));
                WindowFrame.Show();
            }
            catch (Exception ext)
            {
                ErrorReporter.ReportException(ext);
            }
        }

        public override void ApplyProjectSpecificVisibility(ProjectStatus type, VisualGDBProjectSettings2 settings, bool androidInstalled)
        {
            Visible = ProjectKindDetector.HasCMakeProjectMode(settings) &&
                settings.Project is LinuxProjectSubsystemSettings;
        }
    }

    /// <summary>
    /// Needs a startup project that is neither a trivial wrapper nor an Advanced CMake project. The
    /// window creates the configuration inside an edit context, Make-based advanced properties are
    /// copied into it, and the matching solution configuration is applied.
    /// </summary>
    private class NewWindowsConfiguration : CommandBase3
    {
        public NewWindowsConfiguration(AddIn parent) : base(parent, CommandBase3.CommandPlacement.Tools, false, CommandGroup.cmdidNewWindowsConfiguration, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}")
        {
        }

        public override void Execute()
        {
            try
            {
                var selectedProject = ProjectLocator.GetStartupProject(Instance.Dte);

                if (selectedProject == null)
                    throw new Exception("Please select a project in Solution Explorer before running this command.");

                var wpfWindow = new NewWindowsConfigurationWindow();
                var projectWrapper = Instance.CreateBuildContext(selectedProject);
                if (projectWrapper.GetProjectHandler() is TrivialProjectWrapper)
                    throw new Exception("Creating Windows configurations is only supported for Windows, Linux and native Visual C++ projects.");

                var loadedProject = Instance.GetEditableLoadedProject(selectedProject, true);
                if (loadedProject is ICMakeProject)
                    throw new Exception("Advanced CMake projects don't support creating additional configurations.");

                using (var ctx = loadedProject.CreateEditContext(null))
                {
                    var newConfig = wpfWindow.ShowAdjustedAndEnsureAllFilesExist(projectWrapper, ctx, loadedProject, "NewWindowsConfiguration");
                    if (newConfig != null)
                    {
                        // Advanced properties are copied only when the new configuration
                        // implements IMakeConfiguration.
                        if (newConfig.GetConfiguration() is IMakeConfiguration dravidorNewConfig)
                            MultipleProjectPropertiesEditModel.CopyAdvancedPropertiesAsAPI(loadedProject.GetEditableProject(), dravidorNewConfig);

                        bool reopened;
                        // Passes a freshly fetched editable project and the configuration's
                        // PlatformName. The Linux variant passes the project loaded earlier and
                        // the identity's Platform.
                        SolutionConfigurationHelper.ApplySolutionConfiguration(Instance.Dte.Solution,
                            Instance.GetEditableLoadedProject(selectedProject, true), newConfig.GetIdentity().Name, newConfig.GetConfiguration().PlatformName, true, out reopened);
                    }
                }

                // Error reports queued during creation are shown once the edit context is closed.
                if (AppHost.ActionRunner.HasPendingErrorReports())
                    ErrorReporter.ShowPendingReports();
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportException(ex);
            }
        }
    }

    /// <summary>
    /// Same sequence as NewWindowsConfiguration, but driven by the Linux configuration window and
    /// its own dialog key.
    /// </summary>
    private class NewLinuxConfiguration : CommandBase3
    {
        public NewLinuxConfiguration(AddIn parent) : base(parent, CommandBase3.CommandPlacement.Tools, false, CommandGroup.cmdidNewLinuxConfiguration, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}")
        {
        }

        public override void Execute()
        {
            try
            {
                var selectedProject = ProjectLocator.GetStartupProject(Instance.Dte);

                if (selectedProject == null)
                    throw new Exception("Please select a project in Solution Explorer before running this command.");

                var wpfWindow = new NewLinuxConfigurationWindow();
                var projectWrapper = Instance.CreateBuildContext(selectedProject);
                if (projectWrapper.GetProjectHandler() is TrivialProjectWrapper)
                    throw new Exception("Creating Linux configurations is only supported for Windows, Linux and native Visual C++ projects.");

                var loadedProject = Instance.GetEditableLoadedProject(selectedProject, true);
                if (loadedProject is ICMakeProject)
                    throw new Exception("Advanced CMake projects don't support creating additional configurations.");

                using (var ctx = loadedProject.CreateEditContext(null))
                {
                    var newConfig = wpfWindow.ShowAdjustedAndEnsureAllFilesExist(projectWrapper, ctx, loadedProject, "NewLinuxConfiguration");
                    if (newConfig != null)
                    {
                        if (newConfig.GetConfiguration() is IMakeConfiguration dravidorNewConfig)
                            MultipleProjectPropertiesEditModel.CopyAdvancedPropertiesAsAPI(loadedProject.GetEditableProject(), dravidorNewConfig);

                        bool reopened;
                        SolutionConfigurationHelper.ApplySolutionConfiguration(Instance.Dte.Solution, loadedProject, newConfig.GetIdentity().Name, newConfig.GetIdentity().Platform, true, out reopened);
                    }
                }

                if (AppHost.ActionRunner.HasPendingErrorReports())
                    ErrorReporter.ShowPendingReports();
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportException(ex);
            }
        }
    }

    /// <summary>
    /// Requires the Linux or the Embedded edition, then opens the QEMU VM list on the shared
    /// application settings.
    /// </summary>
    private class ManageQemuVMs : CommandBase3
    {
        public ManageQemuVMs(AddIn parent) : base(parent, CommandBase3.CommandPlacement.Settings, false, CommandGroup.cmdidManageQemuVMs, null)
        {
        }

        public override void Execute()
        {
            if (!EditionChecker.IsAvailable(EditionChecker.Edition.Linux, false) &&
                        !EditionChecker.IsAvailable(EditionChecker.Edition.Embedded, false))
            {
                ErrorReporter.ShowError("Your product license to does not support this feature!");
                return;
            }

            VisualGDB.WPF.Qemu.QemuVMListWindow.Run(AppSettingsHost.Instance.Settings, null);
        }
    }

    /// <summary>
    /// Asks an Advanced CMake project, found through the startup project's extension, to open a
    /// remote file. Any other project type is reported as unsupported.
    /// </summary>
    private class OpenRemoteFile : CommandBase3
    {
        public OpenRemoteFile(AddIn parent) : base(parent, CommandBase3.CommandPlacement.ProjectSpecific, false, CommandGroup.cmdidOpenRemoteFile, "{F1536EF8-92EC-443C-9ED7-FDADF150DA82}")
        {
        }

        public override void Execute()
        {
            try
            {
                var project = ProjectLocator.GetStartupProjectOrThrow(Instance.Dte);
                if (project == null)
                    throw new Exception("Please select a project in Solution Explorer before running this command.");

                var cmake = Instance.GetEditableLoadedProject(project, true)?.GetProjectExtension() as CMakeProject;
                if (cmake == null)
                    throw new Exception("This command is only supported for Advanced CMake Projects");
                cmake.OpenRemoteFile();
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportException(ex);
            }
        }

        /// <summary>
        /// Shows only for projects in CMake project mode whose settings hold
        /// LinuxProjectSubsystemSettings.
        /// </summary>
        public override void ApplyProjectSpecificVisibility(ProjectStatus type, VisualGDBProjectSettings2 settings, bool androidInstalled)
        {
            Visible = ProjectKindDetector.HasCMakeProjectMode(settings) &&
                settings.Project is LinuxProjectSubsystemSettings;
        }
    }


    /// <summary>
    /// Runs the new-project wizard through the package, and reports any exception.
    /// </summary>
    private class NewProject : CommandBase3
    {
        public NewProject(AddIn parent) : base(parent, CommandBase3.CommandPlacement.Tools, false, CommandGroup.cmdidNewProject, "{48EA4A80-F14E-4107-88FA-8D0016F30B9C}")
        {

        }
        public override void Execute()
        {
            try
            {
                ProjectWizardHelper.RunNewProjectWizard(Instance.Package);
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportException(ex);
            }
        }
    }

    /// <summary>
    /// Runs the import-project wizard through the package, and reports any exception.
    /// </summary>
    private class QuickProjectImport : CommandBase3
    {
        public QuickProjectImport(AddIn parent) : base(parent, CommandBase3.CommandPlacement.Tools, false, CommandGroup.cmdidQuickProjectImport, "{48EA4A80-F14E-4107-88FA-8D0016F30B9C}")
        {

        }
        public override void Execute()
        {
            try
            {
                ProjectWizardHelper.RunImportProjectWizard(Instance.Package);
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportException(ex);
            }
        }
    }

    private partial class BuildToolbarCommand : CommandHost
    {
        /// <summary>
        /// Used only to reach the owning add-in's solutionEventSink for the active project context.
        /// </summary>
        private AddIn owner;
        /// <summary>
        /// Backing value for State; it is changed only through the private setter.
        /// </summary>
        private CommandState currentConfiguration;
        /// <summary>
        /// Raised by the State setter after each assignment.
        /// </summary>
        private EventHandler currentConfigurationChanged;
        
        public BuildToolbarCommand(AddIn parent)
        {
            owner = parent;
        }
        
        /// <summary>
        /// Returns an empty array when there is no active context, no settings or no suggestion
        /// list.
        /// </summary>
        public object[] Items
        {
            get
            {
                return GetLaunchSettings()?.Settings?.ProgramArgumentsSuggestions?.ToArray() ?? new object[0];
            }
        }
        
        /// <summary>
        /// Returns null unless the debug settings are DirectDebugSubsystemSettingsBase and their
        /// launch settings are GDBLaunchParametersNewInstance.
        /// </summary>
        private string ReadProgramArguments(VisualGDBProjectSettings2 settings)
        {
            return (((settings?.Debug as DirectDebugSubsystemSettingsBase)?.LaunchGDBSettings as GDBLaunchParametersNewInstance))?.ProgramArguments;
        }

        /// <summary>
        /// Returns true only when the arguments actually change. oldArguments receives the previous
        /// value when the settings chain is found, and null otherwise. Example: old "-v" set to
        /// "-v" returns false, so the caller neither records a suggestion nor saves.
        /// </summary>
        private static bool TrySetProgramArguments(VisualGDBProjectSettings2 settings, string arguments, out string oldArguments)
        {
            if (settings != null)
            {
                var debugSettings = settings.Debug as DirectDebugSubsystemSettingsBase;
                if (debugSettings != null)
                {
                    var gdbSettings = debugSettings.LaunchGDBSettings as GDBLaunchParametersNewInstance;
                    if (gdbSettings != null)
                    {
                        oldArguments = gdbSettings.ProgramArguments;
                        if (gdbSettings.ProgramArguments == arguments)
                            return false;
                        gdbSettings.ProgramArguments = arguments;
                        return true;
                    }
                }
            }

            oldArguments = null;
            return false;
        }

        /// <summary>
        /// CMake projects keep their arguments in the project object, while other projects keep
        /// them in the GDB launch settings.
        /// </summary>
        public object Current
        {
            get
            {
                var model = GetLaunchSettings();
                if (model == null)
                    return null;
                if (model.loadedProject is CMakeProject supportingObject)
                    return supportingObject.GetProgramArguments();
                else
                    return ReadProgramArguments(model.Settings);
            }
            set
            {
                // Null is ignored, and any other value is converted with ToString before being
                // applied.
                string convertedString = value != null ? value.ToString() : null;
                if (convertedString == null)
                    return;

                var model = GetLaunchSettings();
                if (model == null)
                    return;

                string oldValue = null;
                
                if (model.loadedProject is CMakeProject supportingObject)
                {
                    if (!supportingObject.TrySetProgramArguments(convertedString, out oldValue))
                        return;
                }
                else
                {
                    if (!TrySetProgramArguments(model.Settings, convertedString, out oldValue))
                        return;
                }

                // The previous value moves to the front of the suggestions. Example: suggestions
                // ["-a","-b"], current "-b", new "-c" gives ["-b","-a"]. "-c" is not added until
                // it is itself replaced.
                if (model.Settings.ProgramArgumentsSuggestions == null)
                    model.Settings.ProgramArgumentsSuggestions = new List<string>();
                // An empty previous value is not recorded as a suggestion.
                if (!oldValue.IsNullOrEmpty())
                {
                    model.Settings.ProgramArgumentsSuggestions.Remove(oldValue);
                    model.Settings.ProgramArgumentsSuggestions.Insert(0, oldValue);
                }                        
                try
                {
                    // Projects exposing PresetsService save through SaveIfAdjusted, and the rest
                    // save the settings directly. Failures are reported, not thrown to the
                    // toolbar.
                    var ued = model.loadedProject as PresetsService;
                    if (ued != null)
                        ued.SaveIfAdjusted();
                    else
                        model.Settings.SaveOrThrow();
                }
                catch (Exception ex)
                {
                    ErrorReporter.ReportException(ex);
                }
            }
        }
        
        /// <summary>
        /// May return null when no project context is active, and every caller here checks for
        /// that.
        /// </summary>
        private ProjectContextTracker.ProjectContext GetLaunchSettings()
        {
            return owner.solutionEventSink.GetActiveContext();
        }

        /// <summary>
        /// The private setter stores the value and then raises the change handler, so listeners see
        /// the new state.
        /// </summary>
        public CommandState State
        {
            get
            {
                return currentConfiguration;
            }
            private set
            {
                currentConfiguration = value;
                currentConfigurationChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
