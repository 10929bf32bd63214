/*
 * Defines menu, toolbar and context-menu commands as nested classes, each tying a numeric command
 * id and an optional context GUID to an Execute method. Many Execute methods follow one path:
 * check the license edition, show a dialog or window, fill a GDBSessionLaunchOptions object from
 * the result, then pass it to StartDebugSession or to the service locator's i3. Context commands
 * resolve the project descriptor from the clicked item; CommandWithCachedVisibility keeps that
 * answer per project path for ten seconds, and holding Shift forces those entries visible. List
 * and combo sources read shortcuts and program arguments from the owner's session monitor and
 * debug session hub, and raise StateChanged so the menu can refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using VisualGDBExtensibility;

using VisualGDB;
using System.Windows.Forms;

using MeldeTia.Tools;

using VisualGDB.Backend.Subsystems.Project;

using Microsoft.VisualStudio.Shell.Interop;

internal partial class IdeCommandSet : CommandBase, IDisposable
{
    private partial class ImportFolderRecursively : CommandBase2
    {
        /// <summary>
        /// Walks a virtual directory tree depth-first and records the directory of every header
        /// file as a dictionary key. The dictionary acts as a set: a/x.h and a/y.h both add key
        /// "a", so the entry appears once and its value is always true. A null dir, or null
        /// HeaderFiles or Subdirs, is skipped rather than thrown on.
        /// </summary>
        static void FillIncludeDirsRecursively(Dictionary<string, bool> includeDirs, VisualGDB.Interfaces.Plugins.VirtualDirRecord dir)
        {
            if (dir?.HeaderFiles != null)
                foreach (VisualGDB.Interfaces.Plugins.VirtualDirRecord.FileRecord file in dir.HeaderFiles)
                    includeDirs[Path.GetDirectoryName(file.FSPath)] = true;
            if (dir?.Subdirs != null)
                foreach (var subdir in dir.Subdirs)
                    FillIncludeDirsRecursively(includeDirs, subdir);
        }

        /// <summary>
        /// Hidden outright unless the Custom edition is available. Otherwise the entry shows for a
        /// project, or for an item inside one, whose project file ends in .vcxproj or .vcproj. Any
        /// other context object hides it.
        /// </summary>
        protected override bool IsVisible(object contextObj, ref bool enabled)
        {
            if (!EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
                return false;
            try
            {
                EnvDTE.Project project;
                // A project item resolves to its containing project, so a file node and its
                // project node give the same answer.
                if (contextObj is EnvDTE.Project)
                    project = (EnvDTE.Project)contextObj;
                else if (contextObj is EnvDTE.ProjectItem)
                    project = ((EnvDTE.ProjectItem)contextObj).ContainingProject;
                else
                    return false;

                // ToLower makes the comparison case-insensitive, so Foo.VCXPROJ also matches.
                string ext = Path.GetExtension(project.FullName).ToLower();
                if (ext == ".vcxproj" || ext == ".vcproj")
                    return true;
                return false;
            }
            catch
            {
                // If reading the project or its FullName throws, the entry is shown rather than
                // hidden, so a failed check never removes the menu item.
                return true; //Just in case
            }
        }
    }

    /// <summary>
    /// Opens the .log file that sits beside the project's base file; Execute and IsVisible derive
    /// that path the same way.
    /// </summary>
    private class GDBContextViewLog : CommandBase2
    {
        IdeCommandSet Instance;

        /// <summary>
        /// The id expression evaluates to 4100.
        /// </summary>
        public GDBContextViewLog(IdeCommandSet parent) : base(parent.PackageCommon, (CommandId)(4096 + 4), "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}")
        { Instance = parent; }

        public override void Execute(object obj)
        {
            try
            {
                // A null b path means no project was resolved; the command then does nothing and
                // shows no error.
                string baseFile = ProjectFinder.o(obj as EnvDTE.Project, false, null).b;
                if (baseFile == null)
                    return;
                // ChangeExtension replaces only the last extension: C:\p\app.vcxproj becomes
                // C:\p\app.log.
                string logFile = Path.ChangeExtension(baseFile, ".log");
                // A missing log reaches the catch below and is shown as an error dialog instead of
                // opening an empty document.
                if (!File.Exists(logFile))
                    throw new Exception(logFile + " does not exist.");
                // The null-conditional skips opening the file when h2() returns null.
                ExtensionHost.ServiceLocator.h2()?.d5(logFile, -1, -1, OpenDocumentFlags.None);
            }
            catch (Exception ex)
            {
                Dialogs2.b(ex);
            }
        }

        protected override bool IsVisible(object contextObj, ref bool enabled)
        {
            // Holding Shift while the menu opens forces the entry visible even with no log;
            // Execute then reports the missing file.
            if ((Control.ModifierKeys & Keys.Shift) != 0)
                return true;
            try
            {
                string baseFile = ProjectFinder.o(contextObj as EnvDTE.Project, false, null).b;
                if (baseFile == null)
                    return false;
                // Unlike CommandWithCachedVisibility, this check is not cached and queries the
                // file system each time the menu is shown.
                return File.Exists(Path.ChangeExtension(baseFile, ".log"));
            }
            catch
            {
                // Any failure while resolving the project hides the entry.
                return false;
            }
        }
    }

    /// <summary>
    /// Base for context commands whose visibility depends on loaded project settings. It loads
    /// settings at most once per project path every ten seconds, and subclasses decide from those
    /// settings alone.
    /// </summary>
    private abstract class CommandWithCachedVisibility : CommandBase2
    {
        protected readonly IdeCommandSet Instance;
        public abstract override void Execute(object obj);
        /// <summary>
        /// Called only with successfully loaded settings; anything it throws is caught by the
        /// caller and counted as hidden.
        /// </summary>
        protected abstract bool IsVisible(VisualGDB.VisualGDBProjectSettings2 settings);

        /// <summary>
        /// Visibility answer plus the local time it was computed, used to expire the entry.
        /// </summary>
        private struct CacheEntry
        {
            public bool IsVisible;
            public DateTime CheckTime;
        }

        /// <summary>
        /// Keyed by the descriptor's b path. Entries are overwritten on refresh and never removed,
        /// so the map keeps one entry per distinct project queried.
        /// </summary>
        Dictionary<string, CacheEntry> _VisibilityCache = new Dictionary<string, CacheEntry>();

        public CommandWithCachedVisibility(IdeCommandSet parent, CommandId id, string contextGuid) : base(parent.PackageCommon, id, contextGuid)
        { Instance = parent; }

        protected override bool IsVisible(object contextObj, ref bool enabled)
        {
            // Shift skips the cache as well as the settings check.
            if ((Control.ModifierKeys & Keys.Shift) != 0)
                return true;

            try
            {
                ProjectDescriptor info = ProjectFinder.o(contextObj as EnvDTE.Project, false, null);
                if (info.b == null)
                    return false;

                CacheEntry cached;
                // A cached answer younger than ten seconds is reused. If computed at t=0, a query
                // at t=9.5 returns the stored value; at t=10, TotalSeconds is not below 10, so
                // settings are reloaded.
                if (_VisibilityCache.TryGetValue(info.b, out cached) && (DateTime.Now - cached.CheckTime).TotalSeconds < 10)
                    return cached.IsVisible;

                // If loading or evaluating settings fails, result stays false and that false is
                // still cached. A broken project therefore stays hidden for ten seconds before the
                // next attempt.
                bool result = false;
                try
                {
                    var settings = SettingsLoader.q(ProjectDescriptor.a(info));
                    result = IsVisible(settings);
                }
                catch
                {
                }

                _VisibilityCache[info.b] = new CacheEntry { IsVisible = result, CheckTime = DateTime.Now };
                return result;
            }
            catch
            {
                // Failures before caching, such as resolving the descriptor, hide the entry
                // without storing anything.
                return false;
            }
        }
    }

    /// <summary>
    /// Context command 4101 that launches the project without debugging. It is shown only when the
    /// project's settings carry EmbeddedProjectSubsystemSettings.
    /// </summary>
    private class ContextLaunchWithoutDebugging : CommandWithCachedVisibility
    {
        public ContextLaunchWithoutDebugging(IdeCommandSet parent) : base(parent, (CommandId)4101, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}")
        { }

        public override void Execute(object obj)
        {
            // The context object is cast directly to EnvDTE.Project, and this method has no catch
            // around the call.
            LaunchGDBProjectWithoutDebugging.ExecuteForProject(Instance, (EnvDTE.Project)obj);
        }

        protected override bool IsVisible(VisualGDB.VisualGDBProjectSettings2 settings)
        {
            return settings.Project is EmbeddedProjectSubsystemSettings;
        }
    }

    /// <summary>
    /// Lets the user choose a crash dump file, then starts a debug session with the project's
    /// normal launch options and that dump attached.
    /// </summary>
    private class DebugCrashDump : CommandWithCachedVisibility
    {
        public DebugCrashDump(IdeCommandSet parent) : base(parent, (CommandId)4107, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}")
        { }

        public override void Execute(object obj)
        {
            try
            {
                ProjectDescriptor info = ProjectFinder.o(obj as EnvDTE.Project, false, null);
                string file = null;

                // The LaunchSession is built with BuildMode.NoBuild only to decide how to browse
                // for the file. It is disposed before the debug session starts.
                using (var state = new LaunchSession(SettingsLoader.q(ProjectDescriptor.a(info)), ExtensionHost.ServiceLocator.k_2(), null, LaunchSession.LaunchFlags.None, BuildMode.NoBuild, null, null, null))
                {
                    // When o3() is true, the file comes from the host's own file dialog built from
                    // the session. Otherwise a Windows Forms dialog filtered to .dmp files is
                    // shown.
                    if (state.o3())
                        file = ExtensionHost.g3(new xt4(state.x2().s), null, de5.c(state.a()), null, Dravidor.GUI.Portable.Services.FileDialogType.OpenFile, false);
                    else
                    {
                        var openFileDialog = new OpenFileDialog();
                        openFileDialog.Filter = "Crash Dump Files|*.dmp|All Files|*.*";
                        openFileDialog.FileName = "";
                        openFileDialog.Title = "Locate Crash Dump File";
                        // The using block disposes the dialog after ShowDialog; cancelling leaves
                        // file null.
                        using (openFileDialog)
                            if (openFileDialog.ShowDialog() == DialogResult.OK)
                                file = openFileDialog.FileName;
                    }
                }

                // A cancelled choice becomes OperationCanceledException, which the catch passes to
                // Dialogs2.h.
                if (file == null)
                    throw new OperationCanceledException();

                // A null result is turned into an exception here, so the catch reports it instead
                // of the next line failing on null.
                VisualGDB.GDBSessionLaunchOptions options = LaunchOptionsResolver.ResolveLaunchOptions(Instance, (EnvDTE.Project)obj, null) ?? throw new NullReferenceException("Could not get launch options for the project");
                options.DebuggedDumpFile = file;
                Instance.StartDebugSession(options, false);
            }
            catch(Exception ex)
            {
                Dialogs2.h(ex, true);
            }
        }

        /// <summary>
        /// Visible only when the Project settings are LinuxProjectSubsystemSettings; any other
        /// subsystem, or null, hides it.
        /// </summary>
        protected override bool IsVisible(VisualGDB.VisualGDBProjectSettings2 settings)
        {
            var prj = settings.Project as LinuxProjectSubsystemSettings;
            if (prj == null)
                return false;

            return true;
        }
    }

    /// <summary>
    /// Command 4153 opens the quick debug window and starts a session from the preset the user
    /// confirms there.
    /// </summary>
    private class CustomGDBSession : BuildTracker
    {
        public CustomGDBSession(IdeCommandSet parent) : base(parent, BuildTracker.CommandCategory.run, false, (CommandGroup)4153, "{48EA4A80-F14E-4107-88FA-8D0016F30B9C}")
        {
        }

        public override void Execute()
        {
            ExtensionHost.ServiceLocator.h2()?.a2();

            // The Custom edition check runs after h2()?.a2(), so that call happens even when the
            // user lacks the edition.
            if (!EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
            {
                Dialogs2.s("You need to upgrade to the Custom Edition to use this feature");
                return;
            }

            var quickDebug = new VisualGDB.Common_GUI.WPF.QuickDebug.QuickDebugWindow();
            // A result of false or null counts as cancelled, because GetValueOrDefault maps null
            // to false; nothing starts.
            if (!ExtensionHost.e(quickDebug).GetValueOrDefault())
                return;

            var preset = quickDebug.Controller.Preset;
            if (preset == null) //Just in case, but that wouldn't normally happen
                return;

            // The preset is written to disk only if the user asked for it, but it is always stored
            // as LastUsedPreset.
            if (quickDebug.Controller.SavePreset)
                preset.Save();
            VisualGDB.Add_In.QuickDebugPreset.LastUsedPreset = preset;

            var options = new VisualGDB.GDBSessionLaunchOptions();
            options.QuickDebugPreset = preset;
            // SavedFileName is read after the optional Save, so any name assigned by saving is
            // carried into the options.
            options.PresetFileName = preset.SavedFileName;

            Parent.StartDebugSession(options, false);
        }
    }

    /// <summary>
    /// Debugs a CMake run. It starts the preset's action on the preset's host with a debug-server
    /// port argument, then opens a debug session aimed at that host and port.
    /// </summary>
    private class QuickDebugCMake : BuildTracker
    {
        public QuickDebugCMake(IdeCommandSet parent) : base(parent, BuildTracker.CommandCategory.run, false, (CommandGroup)4154, "{48EA4A80-F14E-4107-88FA-8D0016F30B9C}")
        {
        }

        /// <summary>
        /// Receives events from the running command: each output line goes to the Build output
        /// pane, and the target is disposed when the command ends.
        /// </summary>
        private class CommandClient : hv1
        {
            d04 _Target;
            private readonly IOutputScope _Stream;

            public CommandClient(d04 target)
            {
                _Target = target;
                // The pane is fetched once. If x() returns null, later lines are dropped by the
                // null-conditional in LineReceived.
                _Stream = ExtensionHost.ServiceLocator.h2().x(OutputPaneKind.Build, true);
            }

            public void LineReceived(fe1 sender, r2 stream, string line)
            {
                _Stream?.b_2(line);
            }

            /// <summary>
            /// Dispose runs on a new thread so the callback returns without waiting for the target
            /// to close. Exceptions are swallowed because an unhandled exception on that thread
            /// would end the process.
            /// </summary>
            public void SessionTerminated(fe1 sender, int? exitCode)
            {
                new Thread(() => {
                    try
                    {
                        _Target.Dispose();
                    } catch { }
                }).Start();
            }
        }

        public override void Execute()
        {
            ExtensionHost.ServiceLocator.h2()?.a2();

            if (!EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
            {
                Dialogs2.s("You need to upgrade to the Custom Edition to use this feature");
                return;
            }

            var quickDebug = new VisualGDB.Common_GUI.WPF.QuickDebug.QuickDebugCMakeWindow();
            if (!ExtensionHost.e(quickDebug).GetValueOrDefault())
                return;

            // Unlike CustomGDBSession, there is no dialog-driven save here; the preset goes
            // straight into the options.
            var preset = quickDebug.Controller.Preset;

            var options = new VisualGDB.GDBSessionLaunchOptions();
            options.CMakeQuickDebugPreset = preset;

            // The same port is used in two places: the session connects to it, and the action is
            // told to listen on it.
            int port = ExtensionHost.ServiceLocator.j2().CMake.CMakeDebuggerPort;

            // The host falls back to localhost when the preset has no remote host. For example,
            // with port 1234 and no host, the session targets localhost:1234 and the action gets
            // --debug-server-port=1234.
            options.HighLevelParameters = new VisualGDB.GDBSessionLaunchOptions.CMakeDebugParameters { Hostname = preset.RemoteHost?.HostName ?? "localhost", Port = port };

            var action = ((o21)new jh4()).o(preset.Action, true);
            action.AppendArguments("--debug-server-port=" + port.ToString());

            d04 target = ExtensionHost.ServiceLocator.k_2().w(preset.RemoteHost, default(e9), null);
            var client = new CommandClient(target);
            // If starting the command throws, no session will call SessionTerminated. The target
            // is therefore disposed here before the exception is rethrown.
            try
            {
                target.q2(client, action, default(VisualGDBExtensibility.CommandFlags));
            }
            catch
            {
                target.Dispose();
                throw;
            }
            // The debug session starts only after the command has been launched on the target.
            ExtensionHost.ServiceLocator.h2().i3(options, false);
        }
    }

    /// <summary>
    /// Debugs an Android package chosen in a dialog. It needs either the Custom or the Ultimate
    /// edition.
    /// </summary>
    private class DebugCustomAPKFile : BuildTracker
    {
        public DebugCustomAPKFile(IdeCommandSet parent) : base(parent, BuildTracker.CommandCategory.install, true, (CommandGroup)4179, "{48EA4A80-F14E-4107-88FA-8D0016F30B9C}")
        {
        }

        public override void Execute()
        {
            if (!EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false) && !EditionChecker.IsAvailable(EditionChecker.Edition.Ultimate, false))
            {
                Dialogs2.s("You need to upgrade to the Ultimate Edition to use this feature!");
                return;
            }

            // If the SDK/NDK check fails, the user may open the setup page. The check is then
            // repeated, so declining or leaving bad paths ends the command.
            if (!ly1.d.b())
            {
                if (Dialogs2.m("Android SDK/NDK paths are not set correctly. Do you want to set them now?"))
                    ((SdkSetupAction)new AndroidSdkSetupPage()).m();
                if (!ly1.d.b())
                    return;
            }

            // Cancelling the form, or getting no preset from j1(), ends the command with nothing
            // saved.
            var form = new nd3();
            if (((SdkSetupAction)form).m() != DialogResult.OK)
                return;
            var preset = form.j1();
            if (preset == null)
                return;
            // The preset is saved only when form.a() is true; it is used for the session either
            // way.
            if (form.a())
                preset.Save();

            var options = new VisualGDB.GDBSessionLaunchOptions();
            options.AndroidQuickDebugPreset = preset;

            Parent.StartDebugSession(options, false);
        }
    }

    /// <summary>
    /// Command 4157 starts a tracing session. It resolves the usual launch options with no explicit
    /// project, then replaces their high-level parameters with TraceDebugParameters.
    /// </summary>
    private class StartTracingSession : BuildTracker
    {
        public StartTracingSession(IdeCommandSet parent) : base(parent, BuildTracker.CommandCategory.trace, false, (CommandGroup)4157, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}")
        {
        }

        public override void Execute()
        {
            ExtensionHost.ServiceLocator.h2()?.a2();
            if (!EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
            {
                Dialogs2.s("You need to upgrade to the Custom Edition to use this feature");
                return;
            }
            // A null project argument is passed, so the choice of project is left to
            // ResolveLaunchOptions.
            var options = LaunchOptionsResolver.ResolveLaunchOptions(Parent, null, null);
            options.HighLevelParameters = new VisualGDB.GDBSessionLaunchOptions.TraceDebugParameters();

            ExtensionHost.ServiceLocator.h2().i3(options, false);
        }
    }

    /// <summary>
    /// Command 4167 calls cw2.b(). The constructor also sets d to true on this command's d34 view.
    /// </summary>
    private class AboutVisualGDB : BuildTracker
    {
        public AboutVisualGDB(IdeCommandSet parent) : base(parent, BuildTracker.CommandCategory.run, false, (CommandGroup)4167, null)
        {
            ((d34)this).d = true;
        }

        public override void Execute()
        {
            cw2.b();
        }
    }

    /// <summary>
    /// Command 4442 opens the wl5 window through SdkSetupAction.m().
    /// </summary>
    private class ManageSourceCache : BuildTracker
    {
        public ManageSourceCache(IdeCommandSet parent) : base(parent, BuildTracker.CommandCategory.logout, false, (CommandGroup)4442, null)
        {
        }

        public override void Execute()
        {
            ((SdkSetupAction)new wl5()).m();
        }
    }

    /// <summary>
    /// Command 4443 opens the jr5 window through SdkSetupAction.m().
    /// </summary>
    private class ManageSavedHosts : BuildTracker
    {
        public ManageSavedHosts(IdeCommandSet parent) : base(parent, BuildTracker.CommandCategory.logout, false, (CommandGroup)4443, null)
        {
        }

        public override void Execute()
        {
            ((SdkSetupAction)new jr5()).m();
        }
    }

    /// <summary>
    /// Toolbar twin of ManageSavedHosts. It opens the same jr5 window but is registered under
    /// CommandKind 278 instead of a CommandGroup id.
    /// </summary>
    private class ManageSavedHostsToolbar : BuildTracker
    {
        public ManageSavedHostsToolbar(IdeCommandSet parent) : base(parent, BuildTracker.CommandCategory.logout, false, (CommandKind)278, null)
        {
        }

        public override void Execute()
        {
            ((SdkSetupAction)new jr5()).m();
        }
    }

    /// <summary>
    /// Toolbar twin of ManageSourceCache. It opens the same wl5 window, registered under
    /// CommandKind 274.
    /// </summary>
    private class ManageSourceCacheToolbar : BuildTracker
    {
        public ManageSourceCacheToolbar(IdeCommandSet parent) : base(parent, BuildTracker.CommandCategory.logout, false, (CommandKind)274, null)
        {
        }

        public override void Execute()
        {
            ((SdkSetupAction)new wl5()).m();
        }
    }

    /// <summary>
    /// Command 4444 opens the uf2 window through SdkSetupAction.m().
    /// </summary>
    private class ManageSharedFolders : BuildTracker
    {
        public ManageSharedFolders(IdeCommandSet parent) : base(parent, BuildTracker.CommandCategory.logout, false, (CommandGroup)4444, null)
        {
        }

        public override void Execute()
        {
            ((SdkSetupAction)new uf2()).m();
        }
    }

    private class ManageEmbeddedTools : BuildTracker
    {
        public ManageEmbeddedTools(IdeCommandSet parent) : base(parent, BuildTracker.CommandCategory.run, false, (CommandGroup)4446, null)
        {
        }

        /// <summary>
        /// pi2.f receives the board-support assembly before the package manager window opens. Only
        /// kc5.k1 exceptions are swallowed; any other exception propagates to the caller.
        /// </summary>
        public override void Execute()
        {
            try
            {
                pi2.f(typeof(BSPEngine.BoardSupportPackage).Assembly);
                ExtensionHost.e(new VisualGDB.GUI.WPF.PackageManagerWindow(null, default(VisualGDB.Interfaces.Plugins.FixedPackageFilter), default(BSPEngine.ToolchainType)));
            }
            catch (kc5.k1)
            { }
        }
    }

    private class ManageTeamSettings : BuildTracker
    {
        public ManageTeamSettings(IdeCommandSet parent) : base(parent, BuildTracker.CommandCategory.debugOnGoLive, false, (CommandGroup)4447, null)
        {
        }

        /// <summary>
        /// Requires the Custom edition. ExtensionHost.k1() runs only after ExtensionHost.e returns
        /// for the team settings window.
        /// </summary>
        public override void Execute()
        {
            if (!EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
            {
                Dialogs2.s("This feature requires the Custom edition or higher!");
                return;
            }
            ExtensionHost.e(new VisualGDB.Common_GUI.WPF.TeamSettingsWindow());
            ExtensionHost.k1();
        }
    }

    private class ManageArduinoSettings : BuildTracker
    {
        public ManageArduinoSettings(IdeCommandSet parent) : base(parent, BuildTracker.CommandCategory.run, false, (CommandGroup)4448, null)
        {
        }

        /// <summary>
        /// Requires the Arduino edition; p12.g() runs only when the check passes.
        /// </summary>
        public override void Execute()
        {
            if (!EditionChecker.IsAvailable(EditionChecker.Edition.Arduino, false))
            {
                Dialogs2.s("Your product license to does not support this feature!");
                return;
            }
            p12.g();
        }
    }

    /// <summary>
    /// Opens a user-chosen CSV file in Visual Studio, always using the editor identified by bx1's
    /// GUID.
    /// </summary>
    private class OpenCSVFile : BuildTracker
    {
        public OpenCSVFile(IdeCommandSet parent) : base(parent, BuildTracker.CommandCategory.debugOnLaunch, false, (CommandGroup)4141, null)
        {
        }

        public override void Execute()
        {
            if (!EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
            {
                Dialogs2.s("You need to upgrade to the Custom Edition to use this feature");
                return;

            }
            try
            {
                string fileName;
                using (OpenFileDialog dlg = new OpenFileDialog() { Title = "Open a CSV file", Filter = "CSV files|*.csv|All files|*.*" })
                {
                    // A cancelled file dialog ends the command quietly, without an error dialog.
                    if (dlg.ShowDialog() != DialogResult.OK)
                        return;
                    fileName = dlg.FileName;
                }

                IVsWindowFrame frame;
                var shellDoc = Parent.PackageCommon.GetService<SVsUIShellOpenDocument, IVsUIShellOpenDocument>();

                // typeof(bx1).GUID returns the GUID from the class's GuidAttribute when it has
                // one, so it must match the registered editor factory.
                Guid editorType = typeof(bx1).GUID;
                Guid view = Microsoft.VisualStudio.VSConstants.LOGVIEWID_Primary;

                // DoOpen together with UseEditor forces this editor and its primary view instead
                // of the default .csv editor. A failing HRESULT is thrown and then shown by the
                // catch.
                Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(shellDoc.OpenDocumentViaProjectWithSpecific(fileName, (uint)(__VSSPECIFICEDITORFLAGS.VSSPECIFICEDITOR_DoOpen | __VSSPECIFICEDITORFLAGS.VSSPECIFICEDITOR_UseEditor), ref editorType, null, ref view,
                out Microsoft.VisualStudio.OLE.Interop.IServiceProvider isp, out IVsUIHierarchy hier, out uint itemId, out frame));

                // The frame is shown explicitly so the opened document becomes visible.
                frame.Show();
            }
            catch (Exception ex)
            {
                Dialogs2.b(ex);
            }
        }

        /// <summary>
        /// Sets g to show the command only for Linux-subsystem projects that are in CMake project
        /// mode.
        /// </summary>
        public override void ApplyProjectSpecificVisibility(ProjectKind type, VisualGDB.VisualGDBProjectSettings2 settings, bool androidInstalled)
        {
            g = ProjectKindDetector.HasCMakeProjectMode(settings) && settings.Project is LinuxProjectSubsystemSettings;
        }
    }

    /// <summary>
    /// Adds a configuration through the y45 editor for the project selected in Solution Explorer.
    /// It rejects projects whose context is pp or whose handle is no4, then registers the new
    /// configuration in the solution.
    /// </summary>
    private class NewWindowsConfiguration : BuildTracker
    {
        public NewWindowsConfiguration(IdeCommandSet parent) : base(parent, BuildTracker.CommandCategory.run, false, (CommandGroup)4455, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}")
        {
        }

        public override void Execute()
        {
            try
            {
                EnvDTE.Project project = ProjectFinder.i(Parent.Dte);
                if (project == null)
                    throw new Exception("Please select a project in Solution Explorer before running this command.");

                var editor = new y45();
                SessionContext2 context = Parent.LoadProjectSettings(project);
                // The context is loaded before the handle is wrapped, so unsupported project kinds
                // fail before any edit context is opened.
                if (context.l1() is pp)
                    throw new Exception("Creating Windows configurations is only supported for Windows, Linux and native Visual C++ projects.");

                IProjectHandle handle = Parent.WrapProject(project, true);
                if (handle is no4)
                    throw new Exception("Advanced CMake projects don't support creating additional configurations.");

                // The edit context is disposed when the block ends, whether or not the editor
                // returned a configuration.
                using (VisualGDB.Interfaces.Plugins.IProjectEditContext editContext = handle.d_2(null))
                {
                    // A null result means no configuration was created; the solution is then left
                    // untouched.
                    dc5 config = editor.d_2(context, editContext, handle, "NewWindowsConfiguration");
                    if (config != null)
                    {
                        var makeConfig = config.e() as VisualGDB.Interfaces.Plugins.IMakeConfiguration;
                        // Only make-based configurations are passed to
                        // MultipleProjectPropertiesEditModel.n together with handle.d1().
                        if (makeConfig != null)
                            VisualGDB.Common_GUI.Configuration_editors.MultipleProjectPropertiesEditModel.n(handle.d1(), makeConfig);
                        // This variant wraps the project again and passes config.e().PlatformName.
                        // NewLinuxConfiguration instead passes its existing handle and
                        // config.f().g.
                        SolutionConfigurator.SetSolutionConfiguration(Parent.Dte.Solution, Parent.WrapProject(project, true), config.f().a, config.e().PlatformName, true, out bool changedSolution);
                    }
                }

                // Dialogs2.q() runs only when o_2() returns true, after the edit context is
                // closed.
                if (ExtensionHost.ServiceLocator.o_2())
                    Dialogs2.q();
            }
            catch (Exception ex)
            {
                Dialogs2.b(ex);
            }
        }
    }

    /// <summary>
    /// Same flow as NewWindowsConfiguration, using the kp2 editor and the configuration's f().g
    /// value as the platform argument.
    /// </summary>
    private class NewLinuxConfiguration : BuildTracker
    {
        public NewLinuxConfiguration(IdeCommandSet parent) : base(parent, BuildTracker.CommandCategory.run, false, (CommandGroup)4456, "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}")
        {
        }

        public override void Execute()
        {
            try
            {
                EnvDTE.Project project = ProjectFinder.i(Parent.Dte);
                if (project == null)
                    throw new Exception("Please select a project in Solution Explorer before running this command.");

                var editor = new kp2();
                SessionContext2 context = Parent.LoadProjectSettings(project);
                if (context.l1() is pp)
                    throw new Exception("Creating Linux configurations is only supported for Windows, Linux and native Visual C++ projects.");

                IProjectHandle handle = Parent.WrapProject(project, true);
                if (handle is no4)
                    throw new Exception("Advanced CMake projects don't support creating additional configurations.");

                using (VisualGDB.Interfaces.Plugins.IProjectEditContext editContext = handle.d_2(null))
                {
                    dc5 config = editor.d_2(context, editContext, handle, "NewLinuxConfiguration");
                    if (config != null)
                    {
                        var makeConfig = config.e() as VisualGDB.Interfaces.Plugins.IMakeConfiguration;
                        if (makeConfig != null)
                            VisualGDB.Common_GUI.Configuration_editors.MultipleProjectPropertiesEditModel.n(handle.d1(), makeConfig);
                        SolutionConfigurator.SetSolutionConfiguration(Parent.Dte.Solution, handle, config.f().a, config.f().g, true, out bool changedSolution);
                    }
                }

                if (ExtensionHost.ServiceLocator.o_2())
                    Dialogs2.q();
            }
            catch (Exception ex)
            {
                Dialogs2.b(ex);
            }
        }
    }

    private class ManageQemuVMs : BuildTracker
    {
        public ManageQemuVMs(IdeCommandSet parent) : base(parent, BuildTracker.CommandCategory.logout, false, (CommandGroup)4449, null)
        {
        }

        /// <summary>
        /// Requires the Linux or the Embedded edition; either one is enough.
        /// </summary>
        public override void Execute()
        {
            if (!EditionChecker.IsAvailable(EditionChecker.Edition.Linux, false) && !EditionChecker.IsAvailable(EditionChecker.Edition.Embedded, false))
            {
                Dialogs2.s("Your product license to does not support this feature!");
                return;
            }
            c63.h.w.a(null);
        }
    }

    /// <summary>
    /// Command 4140 lets an Advanced CMake project open a file through its db5 debug object.
    /// Visibility uses the same Linux-plus-CMake rule as OpenCSVFile.
    /// </summary>
    private class OpenRemoteFile : BuildTracker
    {
        public OpenRemoteFile(IdeCommandSet parent) : base(parent, BuildTracker.CommandCategory.debugOnLaunch, false, (CommandGroup)4140, "{F1536EF8-92EC-443C-9ED7-FDADF150DA82}")
        {
        }

        public override void Execute()
        {
            try
            {
                // The project is found with ProjectFinder.q, whereas the configuration commands
                // use ProjectFinder.i.
                EnvDTE.Project project = ProjectFinder.q(Parent.Dte);
                if (project == null)
                    throw new Exception("Please select a project in Solution Explorer before running this command.");
                // A null handle and a non-db5 result both lead to the same "only supported" error.
                var dbg = Parent.WrapProject(project, true)?.p_2() as db5;
                if (dbg == null)
                    throw new Exception("This command is only supported for Advanced CMake Projects");
                dbg.k6();
            }
            catch (Exception ex)
            {
                Dialogs2.b(ex);
            }
        }

        public override void ApplyProjectSpecificVisibility(ProjectKind type, VisualGDB.VisualGDBProjectSettings2 settings, bool androidInstalled)
        {
            g = ProjectKindDetector.HasCMakeProjectMode(settings) && settings.Project is LinuxProjectSubsystemSettings;
        }
    }

    private class NewProject : BuildTracker
    {
        public NewProject(IdeCommandSet parent) : base(parent, BuildTracker.CommandCategory.run, false, (CommandGroup)4137, "{48EA4A80-F14E-4107-88FA-8D0016F30B9C}")
        {
        }

        /// <summary>
        /// Passes the package to kb1.a; any exception is shown through Dialogs2.h.
        /// </summary>
        public override void Execute()
        {
            try
            {
                kb1.a(Parent.PackageCommon);
            }
            catch (Exception ex)
            {
                Dialogs2.h(ex, true);
            }
        }
    }

    private class QuickProjectImport : BuildTracker
    {
        public QuickProjectImport(IdeCommandSet parent) : base(parent, BuildTracker.CommandCategory.run, false, (CommandGroup)4138, "{48EA4A80-F14E-4107-88FA-8D0016F30B9C}")
        {
        }

        /// <summary>
        /// Passes the package to kb1.d; any exception is shown through Dialogs2.h.
        /// </summary>
        public override void Execute()
        {
            try
            {
                kb1.d(Parent.PackageCommon);
            }
            catch (Exception ex)
            {
                Dialogs2.h(ex, true);
            }
        }
    }

    /// <summary>
    /// Supplies items for a dynamic menu list from the owner's session monitor. includeAll chooses
    /// both the argument passed to d() and the command group: 4716 when true, 4458 when false.
    /// </summary>
    public class ShortcutListSource : ItemProvider
    {
        private IdeCommandSet owner;
        private readonly bool includeAll;

        public ShortcutListSource(IdeCommandSet owner, bool includeAll)
        {
            this.owner = owner;
            this.includeAll = includeAll;
        }

        public DynamicMenuItem[] Items
        {
            get
            {
                // Items are rebuilt on every read, so the list reflects the monitor's current
                // state each time the menu opens.
                DynamicMenuItem[] values = owner.sessionMonitor.d(includeAll).ToArray();
                return values;
            }
        }

        public DynamicListMenuCommand CreateCommand()
        {
            return new DynamicListMenuCommand(this, includeAll ? (CommandGroup)4716 : (CommandGroup)4458);
        }
    }

    /// <summary>
    /// Same as ShortcutListSource, but filtered by project scope. True uses the CMakeOnly filter
    /// and group 4184; false uses ClassicalOnly and group 4974.
    /// </summary>
    public class ScopedShortcutListSource : ItemProvider
    {
        IdeCommandSet owner;
        bool projectScopeOnly;

        public ScopedShortcutListSource(IdeCommandSet owner, bool projectScopeOnly)
        {
            this.owner = owner;
            this.projectScopeOnly = projectScopeOnly;
        }


        public DynamicMenuItem[] Items
        {
            get
            {
                // The fallback item returned by e() is discarded; only the array is exposed.
                DynamicMenuItem[] values = owner.sessionMonitor.e(projectScopeOnly ? VisualGDB.VisualGDBSettings.CommonSettings.ProjectScopeFilter.CMakeOnly : VisualGDB.VisualGDBSettings.CommonSettings.ProjectScopeFilter.ClassicalOnly, out DynamicMenuItem fallback);
                return values;
            }
        }

        public DynamicListMenuCommand CreateCommand()
        {
            return new DynamicListMenuCommand(this, projectScopeOnly ? (CommandGroup)4184 : (CommandGroup)4974);
        }
    }

    /// <summary>
    /// Backs a combo that reads and edits the active project's program arguments. It also keeps a
    /// most-recent-first suggestion list in the project settings.
    /// </summary>
    private class ProgramArgumentsSource : IMenuHost
    {
        IdeCommandSet owner;
        ItemState state;
        EventHandler stateChanged;

        public ProgramArgumentsSource(IdeCommandSet owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Yields an empty array when there is no active project, no settings or no suggestion
        /// list.
        /// </summary>
        public object[] ProgramArgumentSuggestions => GetSettings()?.Settings?.ProgramArgumentsSuggestions?.ToArray() ?? new object[0];

        private string GetProgramArguments(VisualGDB.VisualGDBProjectSettings2 settings)
        {
            // Each as-cast yields null on a mismatch. The result is therefore null unless debug
            // settings are DirectDebugSubsystemSettingsBase with a GDBLaunchParametersNewInstance
            // launch configuration.
            return ((settings?.Debug as VisualGDB.Backend.Subsystems.DirectDebugSubsystemSettingsBase)?.LaunchGDBSettings as VisualGDBProjectHelpers.GDBLaunchParametersNewInstance)?.ProgramArguments;
        }

        public object ProgramArguments
        {
            get
            {
                var context = GetSettings();
                if (context == null)
                    return null;
                // ro3 projects keep their arguments themselves, so the settings path is not used
                // for them.
                if (context.ProjectObject is ro3 unified)
                    return unified.a_16();
                else
                    return GetProgramArguments(context.Settings);
            }
            set
            {
                // A null value is ignored and never written; an empty string is still applied.
                string constant = value?.ToString();
                if (constant == null)
                    return;

                var context = GetSettings();
                if (context == null)
                    return;

                string old = null;
                bool changed;
                if (context.ProjectObject is ro3 unified)
                    changed = unified.b_10(constant, ref old);
                else
                    changed = TrySetProgramArguments(context.Settings, constant, out old);

                // When the value changed, the previous arguments move to the front of the
                // suggestions. Remove drops any older copy and Insert(0) places it first, so [b,
                // a] with old value a becomes [a, b].
                if (changed)
                {
                    if (context.Settings.ProgramArgumentsSuggestions == null)
                        context.Settings.ProgramArgumentsSuggestions = new List<string>();
                    // A null or empty previous value is not added to the suggestions.
                    if (!old.IsNullOrEmpty())
                    {
                        context.Settings.ProgramArgumentsSuggestions.Remove(old);
                        context.Settings.ProgramArgumentsSuggestions.Insert(0, old);
                    }

                    try
                    {
                        // a41 projects are saved through z(); other projects save their settings
                        // file. A save error is shown rather than thrown out of the setter.
                        if (context.ProjectObject is a41 project)
                            project.z();
                        else
                            context.Settings.SaveOrThrow();
                    }
                    catch (Exception ex)
                    {
                        Dialogs2.b(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Returns false with oldValue set when the new value equals the current one. It returns
        /// false with oldValue null when the settings lack the expected debug and launch types.
        /// </summary>
        private static bool TrySetProgramArguments(VisualGDB.VisualGDBProjectSettings2 settings, string newValue, out string oldValue)
        {
            if (settings != null)
            {
                var dd = settings.Debug as VisualGDB.Backend.Subsystems.DirectDebugSubsystemSettingsBase;
                if (dd != null)
                {
                    var np = dd.LaunchGDBSettings as VisualGDBProjectHelpers.GDBLaunchParametersNewInstance;
                    if (np != null)
                    {
                        oldValue = np.ProgramArguments;
                        if (np.ProgramArguments == newValue)
                            return false;
                        np.ProgramArguments = newValue;
                        return true;
                    }
                }
            }

            oldValue = null;
            return false;
        }

        /// <summary>
        /// Returns whatever project the hub reports as active, which may be null; every caller
        /// checks for that.
        /// </summary>
        SolutionProjectTracker.ProjectContext GetSettings() => owner.DebugSessionHub.GetActiveProject();

        /// <summary>
        /// Each assignment raises StateChanged, even when the value is unchanged, unlike
        /// CustomShortcutsSource.State.
        /// </summary>
        public ItemState ItemState
        {
            get
            {
                return state;
            }
            private set
            {
                state = value;
                stateChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler StateChanged
        {
            add { stateChanged += value; }
            remove { stateChanged -= value; }
        }

        public DynamicMenuBase CreateCommandTarget()
        {
            // Command ids 4098 and 4099 are passed to the menu target.
            return new DynamicMenuBase(this, (CommandIds)4098, (CommandIds)4099);
        }
    }

    /// <summary>
    /// Tracks one selected shortcut from the session monitor, exposes the list and the selection to
    /// the menu, and runs the selected shortcut on request.
    /// </summary>
    private class CustomShortcutsSource : IProjectService, IMenuHost
    {
        private IdeCommandSet owner;
        EventHandler stateChanged;
        EventHandler itemsChanged;
        /// <summary>
        /// Kept between reads so the user's choice survives until it stops passing the b_2 check.
        /// </summary>
        SessionMonitor.f currentShortcut;
        ItemState state;

        public event EventHandler StateChanged
        {
            add { stateChanged += value; }
            remove { stateChanged -= value; }
        }

        public event EventHandler ItemsChanged
        {
            add { itemsChanged += value; }
            remove { itemsChanged -= value; }
        }

        public object[] Shortcuts => owner.sessionMonitor.d(false).ToArray();

        /// <summary>
        /// Reading this property also updates State: Choice1 when the monitor's a flag is false or
        /// there is no shortcut, Choice0 when one is selected.
        /// </summary>
        public object Shortcut
        {
            get
            {
                try
                {
                    if (!owner.sessionMonitor.a)
                    {
                        State = ItemState.Choice1;
                        return null;
                    }

                    // A selection whose b_2 is not true, including no selection, is replaced by
                    // the first shortcut in the monitor's list.
                    if (currentShortcut?.b_2 != true)
                        currentShortcut = owner.sessionMonitor.d(false).FirstOrDefault();
                    if (currentShortcut != null)
                    {
                        State = ItemState.Choice0;
                        return currentShortcut;
                    }
                    else
                    {
                        State = ItemState.Choice1;
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    // On failure the error is logged and null is returned, leaving State as it
                    // was.
                    Diagnostics2.Log.Error(ex, "failed to handle custom shortcut list");
                    return null;
                }
            }
            set
            {
                // A value that is not a SessionMonitor.f clears the selection to null.
                currentShortcut = value as SessionMonitor.f;
            }
        }

        public ItemState State
        {
            get
            {
                return state;
            }

            set
            {
                // StateChanged fires only on a real change, so repeated reads of Shortcut do not
                // flood listeners.
                if (state == value)
                    return;
                state = value;
                stateChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public ItemState DefaultState => ItemState.Choice0;

        public CustomShortcutsSource(IdeCommandSet owner)
        {
            this.owner = owner;
        }

        public void ExecuteShortcut()
        {
            // Does nothing when no shortcut is selected.
            currentShortcut?.a_4();
        }

        public ExtendedMenuCommands CreateCommandTarget()
        {
            // Command ids 4100, 4101 and 4102 are passed to the menu target.
            return new ExtendedMenuCommands(this, (CommandIds)4100, (CommandIds)4101, (CommandIds)4102);
        }
    }

    private partial class CustomShortcutList : IProjectService, IMenuHost
    {
        IdeCommandSet addIn;
        EventHandler statusChanged;
        EventHandler refreshed;
        /// <summary>
        /// Cached as a DynamicMenuItem, whereas CustomShortcutsSource caches the monitor's f type.
        /// </summary>
        DynamicMenuItem cachedShortcut;
        ItemState state;
    }
}
