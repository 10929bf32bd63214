/*
 * Provides the add-in's toolbar and context-menu commands and a wrapper that tracks a Visual
 * Studio project across reloads. The combo hosts ask `owner.sessionMonitor` for shortcuts or
 * commands. Reading `Current` picks an item and sets `State` as a side effect, which raises
 * `Changed` whenever visibility actually flips. The context commands take the expression under the
 * cursor and hand it to a watch window. `EnvProjectWrapper` keeps the project's full path and
 * looks the DTE `Project` up again whenever its cache is cleared or `LoadNestingDepth` changes,
 * reloading the solution if the lookup fails. Its nested scopes bracket edits:
 * `ProjectReloadScope` saves the project and reloads it on dispose, and `SettingsSaveScope` writes
 * settings back on dispose when asked to.
 */
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.VCProjectEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using VisualGDB;
using VisualGDB.Add_In;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch;
using VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch;
using VisualGDB.GUI.AdvancedAnalysis.LiveWatch;
using VisualGDB.Interfaces.Plugins;
using static VisualGDB.VisualGDBSettings.CommonSettings;
using VisualGDBExtensibility.LiveWatch;

internal partial class AddIn : StartupProjectController, IDisposable
{
    private partial class BuildToolbarCommand : CommandHost
    {
        /// <summary>
        /// Subscriptions go straight to `currentConfigurationChanged`, a delegate held by the other
        /// part of this partial class, so handlers fire whenever that part raises it.
        /// </summary>
        public event EventHandler Changed
        {
            add
            {
                currentConfigurationChanged += value;
            }
            remove
            {
                currentConfigurationChanged -= value;
            }
        }

        /// <summary>
        /// Binds this host to the program-arguments combo and its drop-down list command IDs.
        /// </summary>
        public BaseMenuCommandSet Create()
        {
            return new BaseMenuCommandSet(this, CommandGroup.ProgramArgumentsCombo, CommandGroup.ProgramArgumentsComboList);
        }
    }

    /// <summary>
    /// Toolbar combo over the session monitor's custom shortcuts; the `Current` getter both chooses
    /// the shown item and decides whether the combo is visible.
    /// </summary>
    private class CustomShortcutList : MenuHost, CommandHost
    {
        private AddIn owner;
        /// <summary>
        /// Last chosen shortcut, kept across reads of `Current` until it can no longer execute.
        /// </summary>
        private ShortcutCommandProvider.IShortcutCommand cachedItem;
        private CommandState state;

        public event EventHandler Changed;
        public event EventHandler ReloadAvailabilityChanged;

        /// <summary>
        /// Re-queried on every read, with the same `false` argument that
        /// `ContextDebugSessionCommand` passes when `includeAll` is false.
        /// </summary>
        public object[] Items
        {
            get
            {
                return owner.sessionMonitor.GetShortcuts(false).ToArray();
            }
        }

        public object Current
        {
            get
            {
                try
                {
                    // With no custom shortcuts the combo is hidden regardless of any cached item.
                    if (!owner.sessionMonitor.HasCustomShortcuts)
                    {
                        State = CommandState.Hidden;
                        return null;
                    }

                    // `?.CanExecute != true` is true both when nothing is cached and when the
                    // cached shortcut reports it can't run, so either case falls back to the first
                    // shortcut; that fallback is not itself checked for `CanExecute`.
                    if (cachedItem?.CanExecute != true)
                        cachedItem = owner.sessionMonitor.GetShortcuts(false).FirstOrDefault();

                    if (cachedItem != null)
                    {
                        State = CommandState.Enabled;
                        return cachedItem;
                    }

                    State = CommandState.Hidden;
                    return null;
                }
                catch (Exception ex)
                {
                    // A failure is logged and yields no item, but `State` keeps whatever value it
                    // had before the exception.
                    Diagnostics2.Log.Error(ex, "failed to handle custom shortcut list");
                    return null;
                }
            }
            set
            {
                // Anything that is not an `IShortcutCommand` clears the cache, so the next read
                // falls back to the first shortcut.
                cachedItem = value as ShortcutCommandProvider.IShortcutCommand;
            }
        }

        public CommandState State
        {
            get
            {
                return state;
            }
            // The setter raises `Changed` only on a real transition, because `Current` assigns
            // `State` on every read and would otherwise notify listeners each time.
            set
            {
                if (state == value)
                    return;
                state = value;
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Reload availability is constant here, so the run button is never disabled by this host.
        /// </summary>
        public CommandState ReloadAvailabilityStatus
        {
            get
            {
                return CommandState.Enabled;
            }
        }

        public CustomShortcutList(AddIn owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Runs the cached shortcut; if `Current` has not yet been read or found nothing, this does
        /// nothing.
        /// </summary>
        public void ReloadState()
        {
            cachedItem?.Execute();
        }

        public SingleMenuCommandSet CreateCommand()
        {
            return new SingleMenuCommandSet(this, CommandGroup.CustomShortcutCombo, CommandGroup.CustomShortcutComboList, CommandGroup.CustomShortcutRun);
        }
    }

    /// <summary>
    /// `includeAll` drives both the `GetShortcuts` argument and the command group, so one instance
    /// backs the full list and another the filtered list.
    /// </summary>
    public class ContextDebugSessionCommand : CommandItemSource
    {
        private AddIn owner;
        private readonly bool includeAll;

        public ContextDebugSessionCommand(AddIn owner, bool includeAll)
        {
            this.owner = owner;
            this.includeAll = includeAll;
        }

        public DynamicCommandItem[] Items
        {
            get
            {
                return owner.sessionMonitor.GetShortcuts(includeAll).ToArray();
            }
        }

        public DynamicVisualGdbCommand CreateContext()
        {
            return new DynamicVisualGdbCommand(this, includeAll ? CommandGroup.AllCustomShortcuts : CommandGroup.CustomShortcuts);
        }
    }

    /// <summary>
    /// `scopedOnly` picks the selected-project or all-projects filter together with the matching
    /// command group; the default command returned alongside is ignored here.
    /// </summary>
    public class ContextRunCommand : CommandItemSource
    {
        private AddIn owner;
        private bool scopedOnly;

        public ContextRunCommand(AddIn owner, bool scopedOnly)
        {
            this.owner = owner;
            this.scopedOnly = scopedOnly;
        }

        public DynamicCommandItem[] Items
        {
            get
            {
                DynamicCommandItem defaultCommand;
                return owner.sessionMonitor.GetCommandsForScope(scopedOnly ? ProjectScopeFilter.SelectedProject : ProjectScopeFilter.AllProjects, out defaultCommand);
            }
        }

        public DynamicVisualGdbCommand CreateContext()
        {
            return new DynamicVisualGdbCommand(this, scopedOnly ? CommandGroup.ProjectScopedCommands : CommandGroup.ProjectCommands);
        }
    }

    /// <summary>
    /// Same combo pattern as `CustomShortcutList`, but over project commands for all projects; it
    /// is still gated on `HasCustomShortcuts`.
    /// </summary>
    private class DeviceToolbarCommand : MenuHost, CommandHost
    {
        private AddIn owner;
        private DynamicCommandItem selectedItem;
        private CommandState state;

        public event EventHandler Changed;
        public event EventHandler ReloadAvailabilityChanged;

        public object[] Items
        {
            get
            {
                DynamicCommandItem defaultCommand;
                return owner.sessionMonitor.GetCommandsForScope(ProjectScopeFilter.AllProjects, out defaultCommand);
            }
        }

        public object Current
        {
            get
            {
                try
                {
                    if (!owner.sessionMonitor.HasCustomShortcuts)
                    {
                        State = CommandState.Hidden;
                        return null;
                    }

                    // Unlike `CustomShortcutList`, a selected item is kept without rechecking
                    // whether it can execute, until something assigns `Current`.
                    if (selectedItem == null)
                    {
                        DynamicCommandItem defaultCommand;
                        DynamicCommandItem[] commands = owner.sessionMonitor.GetCommandsForScope(ProjectScopeFilter.AllProjects, out defaultCommand);
                        // Example: commands [A, B] with default B selects B; with no default, A; a
                        // null array with no default leaves nothing selected and the combo hidden.
                        selectedItem = defaultCommand ?? commands?.FirstOrDefault();
                    }

                    if (selectedItem != null)
                    {
                        State = CommandState.Enabled;
                        return selectedItem;
                    }

                    State = CommandState.Hidden;
                    return null;
                }
                catch (Exception ex)
                {
                    Diagnostics2.Log.Error(ex, "failed to handle custom shortcut list");
                    return null;
                }
            }
            set
            {
                selectedItem = value as DynamicCommandItem;
            }
        }

        public CommandState State
        {
            get
            {
                return state;
            }
            set
            {
                if (state == value)
                    return;
                state = value;
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        public CommandState ReloadAvailabilityStatus
        {
            get
            {
                return CommandState.Enabled;
            }
        }

        public DeviceToolbarCommand(AddIn owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Executes the selected command, or does nothing if none has been selected yet.
        /// </summary>
        public void ReloadState()
        {
            selectedItem?.Execute();
        }

        public SingleMenuCommandSet CreateCommand()
        {
            return new SingleMenuCommandSet(this, CommandGroup.ProjectShortcutCombo, CommandGroup.ProjectShortcutComboList, CommandGroup.ProjectShortcutRun);
        }
    }

    private class ShowCppEngineStatus : CommandBase3
    {
        public ShowCppEngineStatus(AddIn parent)
            : base(parent, CommandBase3.CommandPlacement.Tools, false, CommandGroup.ShowCppEngineStatus, null)
        {
        }

        /// <summary>
        /// Opens the engine status window and refreshes its control's data context each time the
        /// command runs.
        /// </summary>
        public override void Execute()
        {
            Instance.cppEngineStatusWindow.ActivateWindow((ClangIntellISenseDiagnosticsToolControl control) => control.UpdateDataContext(), ToolWindowActivationMode.Explicit);
        }
    }

    private class ShowDiagnosticsConsole : CommandBase3
    {
        public ShowDiagnosticsConsole(AddIn parent)
            : base(parent, CommandBase3.CommandPlacement.Tools, false, CommandGroup.ShowDiagnosticsConsole, null)
        {
        }

        public override void Execute()
        {
            // Passes no callback because this window needs no refresh on activation.
            Instance.diagnosticsWindow.ActivateWindow(null, ToolWindowActivationMode.Explicit);
        }
    }

    private class ExportProjectTemplate : CommandBase3
    {
        public ExportProjectTemplate(AddIn parent)
            : base(parent, CommandBase3.CommandPlacement.Project, false, CommandGroup.ExportProjectTemplate, null)
        {
        }

        /// <summary>
        /// Wraps the DTE as an OLE service provider to reach `IVsSolution`, then saves dirty items
        /// with a null hierarchy, which the shell treats as the whole solution. Any result other
        /// than `S_OK`, such as a user cancel, is logged in hex (e.g. `0x80004004`) and reported as
        /// false.
        /// </summary>
        private static bool SaveUnsavedProjects(DTE dte)
        {
            var serviceProvider = new Microsoft.VisualStudio.Shell.ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)dte);
            int result = ((IVsSolution)serviceProvider.GetService(typeof(SVsSolution))).SaveSolutionElement((uint)__VSSLNSAVEOPTIONS.SLNSAVEOPT_SaveIfDirty, null, 0);
            if (result == VSConstants.S_OK)
                return true;

            Diagnostics2.Log.Info(string.Format("Canceling project template export, SaveSolutionElement() returned 0x{0:x8}", result));
            return false;
        }

        /// <summary>
        /// The edition check throws, so the refusal reaches the user through `ErrorReporter`. The
        /// export dialog opens only after a successful save; a declined save ends the command
        /// silently.
        /// </summary>
        public override void Execute()
        {
            try
            {
                if (!EditionChecker.IsAvailable(EditionChecker.Edition.ProjectTemplates, false))
                    throw new Exception("This feature requires the Custom edition or higher");

                if (!SaveUnsavedProjects(Instance.Dte2))
                    return;

                AppHost.ShowDialog(new TemplateExportWindow());
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportException(ex);
            }
        }

        public override bool Enabled
        {
            get
            {
                return base.Enabled;
            }
            // The requested state is ANDed with the edition check, so callers cannot enable the
            // command on an edition without project templates.
            set
            {
                base.Enabled = value && EditionChecker.IsAvailable(EditionChecker.Edition.ProjectTemplates, false);
            }
        }
    }

    /// <summary>
    /// Editor context command. The externally set `Available` flag controls visibility and
    /// enablement together.
    /// </summary>
    internal class AddVisualWatch : ContextCommandBase
    {
        internal bool Available;
        private readonly AddIn _AddIn;

        public AddVisualWatch(AddIn parent)
            : base(parent.Package, ContextCommandId.AddVisualWatch)
        {
            _AddIn = parent;
        }

        protected override bool IsVisible(object contextObj, ref bool enabled)
        {
            enabled = Available;
            return Available;
        }

        public override void Execute(object obj)
        {
            // A null expression means nothing usable was under the cursor, and then no window is
            // activated.
            string expr = Package.GetExpressionUnderCursor(obj);
            if (expr != null)
            {
                // The watch is added from the activation callback, so the window exists before
                // `Controller` is used; the `-1` and default scalar type are passed as they stand.
                _AddIn.visualWatchWindow.ActivateWithReason(VisualWatchActivationReason.WatchAdded,
                    (VisualWatchToolControl w) => w.Controller.AddVisualWatch(expr, -1, default(ScalarVariableType)));
            }
        }
    }

    internal class AddLiveVariableCmd : ContextCommandBase
    {
        internal bool Available;
        private readonly AddIn _AddIn;

        public AddLiveVariableCmd(AddIn parent)
            : base(parent.Package, ContextCommandId.AddLiveVariable)
        {
            _AddIn = parent;
        }

        protected override bool IsVisible(object contextObj, ref bool enabled)
        {
            enabled = Available;
            return Available;
        }

        /// <summary>
        /// Errors from `AddLiveVariable` are reported inside the callback instead of propagating
        /// out of the activation. Unlike `AddVisualWatch`, `base.Execute` runs even when no
        /// expression was found.
        /// </summary>
        public override void Execute(object obj)
        {
            string expr = Package.GetExpressionUnderCursor(obj);
            if (expr != null)
            {
                _AddIn.liveWatchWindow.ActivateWithReason(LiveWatchActivationReason.LiveWatchAdded, (LiveWatchToolControl w) =>
                {
                    try
                    {
                        w.Controller.AddLiveVariable(expr);
                    }
                    catch (Exception ex)
                    {
                        ErrorReporter.ReportException(ex);
                    }
                });
            }

            base.Execute(obj);
        }
    }

    /// <summary>
    /// Carries the path of the project that could not be located, for use by handlers.
    /// </summary>
    private class ProjectNotFoundException : Exception
    {
        public readonly string ProjectName;

        public ProjectNotFoundException(string projectName)
            : base("VSProjectWrapper: project object not found")
        {
            ProjectName = projectName;
        }
    }

    public partial class EnvProjectWrapper : ProjectNodeBase, IProjectInfo, IReloadableProject
    {
        private readonly AddIn addIn;
        /// <summary>
        /// DTE project object; null means it must be looked up again by `projectFullName`.
        /// </summary>
        private Project cachedProject;
        /// <summary>
        /// `LoadNestingDepth` value at the time `cachedProject` was resolved; a mismatch marks the
        /// cache stale.
        /// </summary>
        private int instanceStamp;
        /// <summary>
        /// Counts re-resolutions, so callers can detect that the underlying project object may have
        /// changed.
        /// </summary>
        private int reloadCount;
        private IVCProject vcProject;
        /// <summary>
        /// Lookup key for every re-resolution, captured once at construction.
        /// </summary>
        private string projectFullName;

        /// <summary>
        /// Looks the project up again when the cache is empty or the add-in's load depth has
        /// changed. If the lookup fails, the whole solution is reloaded and the lookup tried once
        /// more; `cachedProject` can still end up null. `vcProject` is always dropped here because
        /// it wraps the old project object, and `reloadCount` rises even when the second lookup
        /// also fails.
        /// </summary>
        private void EnsureProject()
        {
            if (cachedProject == null || (instanceStamp != addIn.LoadNestingDepth))
            {
                cachedProject = ProjectLocator.FindProjectByFullPath(addIn.Dte, projectFullName);

                if (cachedProject == null)
                {
                    ReloadSolution();
                    cachedProject = ProjectLocator.FindProjectByFullPath(addIn.Dte, projectFullName);
                }

                vcProject = null;
                instanceStamp = addIn.LoadNestingDepth;
                reloadCount++;
            }
        }

        /// <summary>
        /// Clears only `cachedProject`; the next access re-resolves it, and that in turn discards
        /// `vcProject`.
        /// </summary>
        public void UpdatePathCaches()
        {
            cachedProject = null;
        }

        /// <summary>
        /// Does a fresh lookup that neither updates the cache nor triggers a solution reload.
        /// </summary>
        public bool IsProjectMissing()
        {
            return ProjectLocator.FindProjectByFullPath(addIn.Dte, projectFullName) == null;
        }

        /// <summary>
        /// Derives a solution path, saves all projects and the solution, then closes and reopens
        /// the solution. An unsaved solution has an empty name, so the path comes from the first
        /// project that has one, e.g. `src\app.vcxproj` becomes `src\app.sln`; with no named
        /// project it throws.
        /// </summary>
        private void ReloadSolution()
        {
            string _SolutionName = addIn.Dte2.Solution.FullName;
            Diagnostics2.Log.Info("Trying to reload solution (" + _SolutionName + ") to work around vs project reloading bug...");
            if (_SolutionName == "")
            {
                var allProjects = addIn.Dte2.Solution.Projects.OfType<Project>().FirstOrDefault(p => !string.IsNullOrEmpty(p.FullName))?.FullName;
                if (string.IsNullOrEmpty(allProjects))
                    throw new Exception("Cannot save a solution without any projects");
                _SolutionName = System.IO.Path.ChangeExtension(allProjects, ".sln");
            }

            try
            {
                // Each project save failure is swallowed on its own, and enumeration failures by
                // the outer catch, so one unsavable project does not stop the reload.
                foreach (Project prj in new DebugIntegration.ProjectEnumerator(addIn.Dte2).Projects)
                {
                    try
                    {
                        prj.Save("");
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            // `SaveAs` runs only when the solution is dirty; a clean solution is reopened from its
            // existing path.
            if (!addIn.Dte2.Solution.Saved)
                addIn.Dte2.Solution.SaveAs(_SolutionName);

            try
            {
                // `pendingBuilds` is raised across close and reopen and restored in `finally`,
                // even if `Open` throws. `DoEvents` lets queued UI messages run between the steps.
                ++addIn.pendingBuilds;
                Application.DoEvents();
                addIn.Dte2.Solution.Close(false);
                Application.DoEvents();
                addIn.Dte2.Solution.Open(_SolutionName);
                Application.DoEvents();
            }
            finally
            {
                --addIn.pendingBuilds;
            }
        }

        /// <summary>
        /// Every read goes through `EnsureProject`, so it may trigger a solution reload and may
        /// return null.
        /// </summary>
        internal Project Project2
        {
            get
            {
                EnsureProject();
                return cachedProject;
            }
        }

        /// <summary>
        /// Stamping with the current depth lets the given project object serve until the add-in's
        /// load depth changes.
        /// </summary>
        public EnvProjectWrapper(AddIn addIn, Project project)
        {
            cachedProject = project;
            instanceStamp = addIn.LoadNestingDepth;
            this.addIn = addIn;
            projectFullName = project.FullName;
        }

        public bool IsActive2
        {
            get
            {
                // Reference comparison against the add-in's startup project, made after any
                // re-resolution.
                return addIn.StartupProject == Project2;
            }
        }

        public string Name2
        {
            get
            {
                return Project2.Name;
            }
        }

        public object NativeProject
        {
            get
            {
                return Project2;
            }
        }

        public string FullName
        {
            get
            {
                return projectFullName;
            }
        }

        /// <summary>
        /// Formatted as configuration and platform joined by a bar, e.g. "Debug|Win32"; null when
        /// no active solution context exists for the project.
        /// </summary>
        public string ActiveConfigurationName
        {
            get
            {
                SolutionContext context = ProjectLocator.GetActiveContext(addIn.Dte, Project2);
                if (context == null)
                    return null;

                return context.ConfigurationName + "|" + context.PlatformName;
            }
        }

        public ConfigurationIdentifier ActiveConfiguration
        {
            get
            {
                SolutionContext context = ProjectLocator.GetActiveContext(addIn.Dte, Project2);
                // With no context, the default identifier is returned instead of null.
                if (context == null)
                    return default(ConfigurationIdentifier);

                return new ConfigurationIdentifier(context.ConfigurationName, context.PlatformName);
            }
        }

        public string UniqueName
        {
            get
            {
                return Project2.UniqueName;
            }
        }

        public ProjectSettingsFileInfo GetSettingsFileInfo(ConfigurationBase configuration = null)
        {
            // A null configuration passes a null name to `GetLaunchSettings`; otherwise the name
            // includes the platform.
            return LaunchSettings.ToSettingsFileInfo(ProjectLocator.GetLaunchSettings(Project2, false, configuration?.Store.NameIncludingPlatform));
        }

        public void LaunchPerformance()
        {
            AddIn.LaunchPerformanceSession.CommandInstance?.DoExecute(Project2);
        }

        /// <summary>
        /// Built lazily and cached. `EnsureProject` runs first because a re-resolution nulls
        /// `vcProject`, forcing a new wrapper around the fresh project. A project that cannot be
        /// found raises `ProjectNotFoundException` carrying its path.
        /// </summary>
        public IVCProject VcProject
        {
            get
            {
                EnsureProject();

                if (vcProject == null)
                {
                    if (addIn == null)
                        throw new NullReferenceException("VSProjectWrapper: _Instance not set");

                    if (addIn.Dte2 == null)
                        throw new NullReferenceException("VSProjectWrapper: DTE object not found");

                    if (addIn.Dte2.Solution == null)
                        throw new NullReferenceException("VSProjectWrapper: solution object not defined");

                    if (Project2 == null)
                        throw new ProjectNotFoundException(projectFullName);

                    vcProject = VcProjectFactory.WrapProject(addIn.Dte.Solution, Project2);
                }

                return vcProject;
            }
        }

        public void AddConfiguration(string Name, string Platform)
        {
            Project2.ConfigurationManager.AddConfigurationRow(Name, Platform, true);
        }

        public void Save2()
        {
            Project2.Save("");
        }

        /// <summary>
        /// The scope's constructor saves the project and pauses file-change tracking, and its
        /// `Dispose` reloads it, so an empty block forces one full reload cycle.
        /// </summary>
        public void Reload()
        {
            using (BeginBatchUpdate())
            {
            }
        }

        /// <summary>
        /// Calls `EnsureProject` first, so a pending re-resolution is counted before the value is
        /// returned.
        /// </summary>
        public int ReloadCount
        {
            get
            {
                EnsureProject();
                return reloadCount;
            }
        }

        /// <summary>
        /// The raw VC project engine object, null when the project is not a VC project; unlike
        /// `VcProject`, it is not cached.
        /// </summary>
        public VCProject VCProject
        {
            get
            {
                return Project2.Object as VCProject;
            }
        }

        public IEnumerable<VCFile> Files
        {
            get
            {
                // Yields an empty sequence when there is no VC project or its file collection
                // can't be enumerated.
                return ((IVCCollection)VCProject?.Files as System.Collections.IEnumerable)?.OfType<VCFile>() ?? new VCFile[0];
            }
        }

        public ConfigurationBase[] Configurations
        {
            get
            {
                // Wraps each configuration with its own `IVCConfiguration` attached, through
                // `ToConfiguration`.
                return VcProject?.Configurations?.Select(ToConfiguration)?.ToArray();
            }
        }

        /// <summary>
        /// Expands macros against the configuration whose name including platform equals
        /// `ActiveConfigurationName` (e.g. "Release|x64"); it throws when none matches, including
        /// when there is no active context.
        /// </summary>
        public string ExpandMacros(string macrosText)
        {
            IVCConfiguration ConfigObj = VcProject?.Configurations?.FirstOrDefault(IsMatchingConfiguration);

            if (ConfigObj == null)
            {
                throw new Exception("No such configuration: " + ActiveConfigurationName);
            }

            return ConfigObj.ExpandMacros(macrosText);
        }

        /// <summary>
        /// A presets-based project answers directly. Otherwise leading dots are trimmed before the
        /// natvis lookup, e.g. ".natvis" becomes "natvis".
        /// </summary>
        public string[] GetPropertyValues(string settingName)
        {
            PresetsService presets = GetProjectExtension() as PresetsService;
            if (presets != null)
                return presets.GetPropertyValues(settingName);

            return addIn.GetProjectNatvisFiles(Project2, settingName.TrimStart('.'));
        }

        public IProjectEditContext CreateEditContext(string description = null)
        {
            return new VsProjectEditContext(this, description);
        }

        public IDisposable BeginBatchUpdate()
        {
            return new ProjectReloadScope(this);
        }

        /// <summary>
        /// Matches on name including platform. The returned accessor gets the identifier and a null
        /// configuration object, unlike `ToConfiguration`, which passes the found object.
        /// </summary>
        public ConfigurationBase GetConfiguration(ConfigurationIdentifier config1, bool throwIfNotFound = true)
        {
            var ConfigObj = VcProject.Configurations.FirstOrDefault(conf => conf.NameIncludingPlatform == config1.NameIncludingPlatform);
            if (ConfigObj == null)
            {
                if (throwIfNotFound)
                {
                    throw new Exception(projectFullName + " does not contain a configuration called " + config1.NameIncludingPlatform);
                }

                return null;
            }

            return new ProjectConfigurationAccessor(this, config1, null);
        }

        public CMakeProjectModel GetProjectExtension()
        {
            // Null when the project object is not a `ProjectNode`.
            return (Project2.Object as ProjectNode)?.BusinessObject;
        }

        /// <summary>
        /// Throws if the settings file is missing. The caller must dispose the result, because
        /// writing back happens in `Dispose`.
        /// </summary>
        public IVisualGDBPackageWrapper OpenSettings(bool writeable)
        {
            ProjectSettingsFileInfo SetInfo = GetSettingsFileInfo(null);

            if (!SetInfo.SettingsFileExists)
                throw new Exception(SetInfo.SettingsFile + " does not exist");

            return new SettingsSaveScope(ProjectFileHelper.LoadSettings(SetInfo), writeable);
        }

        private ProjectConfigurationAccessor ToConfiguration(IVCConfiguration aConfig)
        {
            return new ProjectConfigurationAccessor(this, ConfigurationIdentifier.Parse(aConfig.NameIncludingPlatform), aConfig);
        }

        private bool IsMatchingConfiguration(IVCConfiguration aConfig)
        {
            return aConfig.NameIncludingPlatform == ActiveConfigurationName;
        }

        /// <summary>
        /// Brackets an edit of the project file. Construction checks the file out, saves it and
        /// stops the parent hierarchy from reporting file changes; `Dispose` reloads the item and
        /// resumes reporting. A source-control failure is only logged, so the scope still proceeds.
        /// </summary>
        private class ProjectReloadScope : IDisposable
        {
            public string FullName;

            private EnvProjectWrapper owner;
            private IVsPersistHierarchyItem2 parentHierarchy;
            private uint itemId;
            private readonly string projectUniqueName;

            public ProjectReloadScope(EnvProjectWrapper owner)
            {
                this.owner = owner;
                Project VSProject = this.owner.Project2;

                FullName = VSProject.FullName;

                try
                {
                    if (owner.addIn.Dte.SourceControl.IsItemUnderSCC(FullName))
                        owner.addIn.Dte.SourceControl.CheckOutItem(FullName);
                }
                catch (Exception ex)
                {
                    Diagnostics2.Log.Error(ex, "Failed to check out project file: " + FullName);
                }

                VSProject.Save("");

                IVsSolution aSolution = this.owner.addIn.Package.GetService<SVsSolution, IVsSolution>();

                projectUniqueName = VSProject.UniqueName;

                IVsHierarchy Hierarchy;
                // The project's hierarchy is found by unique name to reach its parent, because
                // reloading is requested on the parent's item for this project.
                aSolution.GetProjectOfUniqueName(projectUniqueName, out Hierarchy);

                object parentHierarchyObject;
                Hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ParentHierarchy, out parentHierarchyObject);
                object hierarchyParentObject;
                Hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ParentHierarchyItemid, out hierarchyParentObject);

                parentHierarchy = parentHierarchyObject as IVsPersistHierarchyItem2;
                try
                {
                    // The item ID may come back as a signed int. `VSITEMID_ROOT`, for example,
                    // reads as -2, which `ToUInt32` rejects with an overflow, so the fallback
                    // reinterprets its bits as 0xFFFFFFFE.
                    itemId = Convert.ToUInt32(hierarchyParentObject);
                }
                catch
                {
                    try
                    {
                        itemId = (uint)Convert.ToInt32(hierarchyParentObject);
                    }
                    catch
                    {
                        throw new Exception("Unexpected parent hierarchy ID: " + (hierarchyParentObject?.ToString()));
                    }
                }

                // Change notifications for the project file are ignored until `Dispose`, so edits
                // made inside the scope are not reported by the shell as external changes.
                parentHierarchy.IgnoreItemFileChanges(itemId, 1);
            }

            public void Dispose()
            {
                try
                {
                    // `LoadSuppressionCount` stays raised for the whole reload and is restored in
                    // `finally` even on failure.
                    ++owner.addIn.LoadSuppressionCount;
                    try
                    {
                        parentHierarchy.ReloadItem(itemId, 0);
                    }
                    finally
                    {
                        // File-change reporting resumes even if the reload throws.
                        parentHierarchy.IgnoreItemFileChanges(itemId, 0);
                    }
                    // The lookup result is discarded; clearing both caches next makes the
                    // following access re-resolve and re-wrap the reloaded project.
                    ProjectLocator.FindProjectByFullPath(owner.addIn.Dte, FullName);
                    owner.cachedProject = null;
                    owner.vcProject = null;

                    // The language service, if present, is pointed at the reloaded project by its
                    // path.
                    owner.addIn.Package.GetCppLanguageServiceInstance()?.ReattachToProject(owner.projectFullName);
                }
                catch
                {
                    // On failure the caches are still cleared so no stale project object survives,
                    // and the exception is rethrown.
                    owner.cachedProject = null;
                    owner.vcProject = null;
                    throw;
                }
                finally
                {
                    --owner.addIn.LoadSuppressionCount;
                }
            }
        }

        /// <summary>
        /// Holds loaded settings and writes them back on dispose only when opened writeable or
        /// marked dirty.
        /// </summary>
        private class SettingsSaveScope : IVisualGDBPackageWrapper, IDisposable
        {
            private VisualGDBProjectSettings2 settings2;
            private bool saveOnDispose;

            public SettingsSaveScope(VisualGDBProjectSettings2 aObject, bool aWriteable)
            {
                settings2 = aObject;
                saveOnDispose = aWriteable;
            }

            public VisualGDBProjectSettings2 ProjectSettings
            {
                get
                {
                    return settings2;
                }
            }

            public void Dispose()
            {
                if (saveOnDispose)
                    settings2.SaveOrThrow();
            }

            /// <summary>
            /// Forces a save on dispose even for a scope opened read-only.
            /// </summary>
            public void MarkDirty()
            {
                saveOnDispose = true;
            }
        }
    }
}
