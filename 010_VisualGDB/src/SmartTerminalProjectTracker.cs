/*
 * Keeps one settings-and-terminal context per loaded project hierarchy and hands these contexts to
 * the smart terminal. Project load, unload, save and close events only set a flag. The next list
 * query then enumerates the loaded projects, creates contexts for new supported ones and disposes
 * those no longer present. Startup and current projects are looked up lazily and cached by
 * hierarchy. Each context caches its parsed settings and builds a ProjectContext on demand. The
 * terminal subclass lets listeners fill its terminal state before settings are saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using MeldeTia.Tools;
using GardaTec.Terminal;
using ZalmeZa.Documents;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.VisualGDBSettings.CommonSettings;

/// <summary>
/// Subscribes to the package's project events in its constructor, so Dispose must be called to
/// detach them.
/// </summary>
internal class SmartTerminalProjectTracker : IDisposable
{
    readonly AddInServices _owner;
    readonly IVsSolution _solution;
    ProjectContextBase _cachedStartupProject;
    ProjectContextBase _cachedCurrentProject;

    public SmartTerminalProjectTracker(AddInServices owner)
    {
        _owner = owner;
        // Construction fails when the solution service is missing, since project enumeration
        // depends on it.
        _solution = owner.Package.GetService<SVsSolution, IVsSolution>() ?? throw new Exception("Missing SVsSolution");

        owner.Package.ProjectLoadMonitor.ProjectLoaded += OnProjectLoaded;
        owner.Package.ProjectLoadMonitor.ProjectUnloaded += OnProjectUnloaded;
        owner.Package.ProjectLoadMonitor.ProjectSavedOrReloaded += new Action<IVsHierarchy, bool>(OnProjectTrackingRefreshEvent);
        owner.Package.ProjectLoadMonitor.ProjectClosing += OnProjectClosing;
        owner.Package.ProjectLoadMonitor.SolutionSettingsChanged += OnSolutionSettingsChanged;
        owner.Package.ProjectLoadMonitor.ActiveConfigurationChanged += OnActiveConfigurationChanged;

        owner.HierarchyRemoved += OnHierarchyRemoved;
    }

    /// <summary>
    /// Reloading saves that hierarchy's terminal state first, then drops its cached settings.
    /// </summary>
    public void OnHierarchyRemoved(IVsHierarchy task)
    {
        if (task != null)
        {
            _projects.GetOrDefault(task)?.ReloadSettings();
        }
    }

    /// <summary>
    /// Matches by DTE project, checking every entry because the map is keyed by hierarchy.
    /// </summary>
    public void OnProjectChanged(EnvDTE.Project project)
    {
        foreach (var p in _projects)
        {
            if (p.Value?.Project == project)
                p.Value.ReloadSettings();
        }
    }

    /// <summary>
    /// Keyed by hierarchy; a null value marks a hierarchy found unsupported, so its type check is
    /// not repeated.
    /// </summary>
    readonly Dictionary<IVsHierarchy, ProjectSmartTerminalContext> _projects = new Dictionary<IVsHierarchy, ProjectSmartTerminalContext>();
    public static readonly Guid ProjectTypeGuid = new Guid("8bc9ceb8-8b4a-11d0-8d11-00a0c91bc942");

    /// <summary>
    /// Starts true so the first list query enumerates the solution.
    /// </summary>
    bool _projectListChanged = true;

    public event EventHandler SettingsChangedEvent;

    void OnProjectLoaded(ProjectInfo project)
    {
        InvalidateProjectList();
    }

    private void OnProjectUnloaded(EnvDTE.Project project)
    {
        InvalidateProjectList();
    }

    void OnProjectTrackingRefreshEvent(IVsHierarchy project, bool fromSave)
    {
        InvalidateProjectList();
    }

    /// <summary>
    /// Persists terminal state before the context can be removed by the next list rebuild.
    /// </summary>
    void OnProjectClosing(IVsHierarchy project, bool removed)
    {
        if (project != null)
            _projects.GetOrDefault(project)?.SaveIfContextCached();
        InvalidateProjectList();
    }

    void OnSolutionSettingsChanged()
    {
        SettingsChangedEvent?.Invoke(this, EventArgs.Empty);
    }

    void OnActiveConfigurationChanged()
    {
        SettingsChangedEvent?.Invoke(this, EventArgs.Empty);
    }

    void InvalidateProjectList()
    {
        _projectListChanged = true;
    }

    public ProjectContextBase[] GetAllProjects()
    {
        return GetProjectTypeList();
    }

    public ISmartTerminalProject[] GetTerminalProjects()
    {
        return GetProjectTypeList();
    }

    /// <summary>
    /// Reuses the cached context while the startup hierarchy is unchanged; a new hierarchy gets its
    /// map entry, created on first use, and an unsupported one yields null.
    /// </summary>
    public ProjectContextBase GetStartupProject()
    {
        IVsHierarchy hierarchy = _owner.Package.CommandManager.StartupProject.Hierarchy;
        if (hierarchy == _cachedStartupProject?.hierarchy)
            return _cachedStartupProject;
        if (hierarchy == null)
            _cachedStartupProject = null;
        else
            _cachedStartupProject = _projects.GetOrInsert(hierarchy, NewProjectEntry);

        return _cachedStartupProject;
    }

    public ProjectContextBase GetCurrentProject()
    {
        IVsHierarchy hierarchy = _owner.Package.CommandManager.CurrentProjectHierarchy;
        if (hierarchy == _cachedCurrentProject?.hierarchy)
            return _cachedCurrentProject;
        if (hierarchy == null)
            _cachedCurrentProject = null;
        else
            _cachedCurrentProject = _projects.GetOrInsert(hierarchy, NewProjectEntry);

        return _cachedCurrentProject;
    }

    /// <summary>
    /// The startup and current filters give a one-element array; any other filter returns all
    /// projects. Nulls are dropped, so a missing or unsupported project gives an empty array.
    /// </summary>
    public ProjectContextBase[] GetProjects(ProjectScopeFilter filter)
    {
        ProjectContextBase[] list;

        switch (filter)
        {
            case ProjectScopeFilter.ActiveProject:
                list = new[] { GetStartupProject() };
                break;
            case ProjectScopeFilter.HorizontalContext:
                list = new[] { GetCurrentProject() };
                break;
            default:
                list = GetAllProjects();
                break;
        }
        return list.WhereNotNullArray();
    }

    public void Dispose()
    {
        _owner.Package.ProjectLoadMonitor.ProjectLoaded -= OnProjectLoaded;
        _owner.Package.ProjectLoadMonitor.ProjectUnloaded -= OnProjectUnloaded;
        // Removing a freshly created delegate works because delegates compare equal by target and
        // method.
        _owner.Package.ProjectLoadMonitor.ProjectSavedOrReloaded -= new Action<IVsHierarchy, bool>(OnProjectTrackingRefreshEvent);
        _owner.Package.ProjectLoadMonitor.ProjectClosing -= OnProjectClosing;
        _owner.Package.ProjectLoadMonitor.SolutionSettingsChanged -= OnSolutionSettingsChanged;
        _owner.Package.ProjectLoadMonitor.ActiveConfigurationChanged -= OnActiveConfigurationChanged;

        _owner.HierarchyRemoved -= OnHierarchyRemoved;

        // Disposing each context invalidates it and disposes its ProjectContext.
        foreach (var p in _projects.Values)
            p?.Dispose();
        _projects.Clear();
        _cachedStartupProject = null;
        _cachedCurrentProject = null;
    }

    /// <summary>
    /// Accepts a ProjectNode, or a hierarchy whose root type GUID equals ProjectTypeGuid.
    /// </summary>
    static bool IsSupportedProject(IVsHierarchy project)
    {
        if (project is ProjectNode)
            return true;

        Guid typeID;
        project.GetGuidProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_TypeGuid, out typeID);
        if (typeID == ProjectTypeGuid)
            return true;

        return false;
    }

    private ProjectSmartTerminalContext NewProjectEntry(IVsHierarchy p)
    {
        if (IsSupportedProject(p))
            return new ProjectSmartTerminalContext(this, p);

        return null;
    }

    /// <summary>
    /// Returns the cached values unless the list was invalidated; otherwise rebuilds it from the
    /// solution's loaded projects.
    /// </summary>
    private ProjectSmartTerminalContext[] GetProjectTypeList()
    {
        if (!_projectListChanged)
            return _projects.Values.WhereNotNullArray();

        IEnumHierarchies projectEnum;
        Guid allProjectsGuid = Guid.Empty;

        // Starts as all known hierarchies; each one seen during enumeration is removed, so what
        // remains is no longer loaded. Hierarchies added in this loop are not in the set and are
        // kept.
        var foundProjects = _projects.Keys.ToHashSet();
        if (ErrorHandler.Succeeded(_solution.GetProjectEnum((uint)__VSENUMPROJFLAGS.EPF_LOADEDINSOLUTION, ref allProjectsGuid, out projectEnum)))
        {
            if (projectEnum != null)
            {
                IVsHierarchy[] projects = new IVsHierarchy[1];
                uint fetched;

                // Fetches one hierarchy at a time and stops on a failed call, an empty fetch or a
                // null entry.
                while (ErrorHandler.Succeeded(projectEnum.Next(1, projects, out fetched)) && (fetched == 1 && projects[0] != null))
                {
                    if (_projects.TryGetValue(projects[0], out var entry))
                        foundProjects.Remove(projects[0]);
                    else
                        _projects[projects[0]] = NewProjectEntry(projects[0]);
                }
            }
        }

        // Stale contexts are disposed before removal; null entries are simply removed.
        foreach (var p in foundProjects)
        {
            _projects.GetOrDefault(p)?.Dispose();
            _projects.Remove(p);
        }

        _projectListChanged = false;
        return _projects.Values.WhereNotNullArray();
    }

    /// <summary>
    /// Holds per-project caches: parsed settings with their file location and write time, the built
    /// ProjectContext, and the alias table time that context was built against.
    /// </summary>
    public abstract class ProjectContextBase
    {
        private readonly SmartTerminalProjectTracker tracker;
        public readonly IVsHierarchy hierarchy;
        public readonly ProjectInfo projectHost;
        private VisualGDBProjectSettings2 cachedSettings;
        private DateTime settingsFileTime;
        private DateTime lastSettingsCheck;
        private ProjectContext projectContext;
        private DateTime aliasTableTime;
        private string name;
        private ProjectSettingsFileInfo settingsFileInfo;

        public abstract void SaveSettings(TerminalProjectSaveFlags flags);

        /// <summary>
        /// True means the settings file must be located again before the next read; it is set at
        /// construction and by invalidation, and cleared after each read.
        /// </summary>
        protected bool settingsLoaded = true;

        protected ProjectContextBase(SmartTerminalProjectTracker tracker, IVsHierarchy hierarchy)
        {
            this.tracker = tracker;
            this.hierarchy = hierarchy;
            // Only ProjectNode hierarchies have a ProjectInfo; when it is a settings provider,
            // settings come from it and its change events invalidate this cache.
            projectHost = (hierarchy as ProjectNode)?.Info;
            var provider = projectHost as ProjectSettingsProvider;
            if (provider != null)
                provider.AddSettingsChangedHandler(OnProviderSettingsChanged);
        }

        protected virtual void OnSettingsInvalidated()
        {
            settingsLoaded = true;
        }

        public VisualGDBProjectSettings2 Settings
        {
            get
            {
                return LoadSettings();
            }
        }

        /// <summary>
        /// Provider-backed projects always ask the provider. Others reuse the cached settings
        /// unless the cache was invalidated or the 3000 interval given to TimeHelpers.HasElapsed
        /// has run out since the last check.
        /// </summary>
        private VisualGDBProjectSettings2 LoadSettings()
        {
            var provider = projectHost as ProjectSettingsProvider;
            if (provider != null)
                return provider.GetSettings();

            if (!settingsLoaded && !TimeHelpers.HasElapsed(lastSettingsCheck, 3000))
                return cachedSettings;

            cachedSettings = ReadSettings();
            settingsLoaded = false;
            return cachedSettings;
        }

        /// <summary>
        /// Returns null when there are no settings. The cached context is rebuilt when settings are
        /// reloaded, or when refreshIdeInfo finds a changed configuration override or platform, or
        /// an alias table modified since the build.
        /// </summary>
        public ProjectContext GetProjectContext(bool refreshIdeInfo = false)
        {
            VisualGDBProjectSettings2 settings = LoadSettings();
            if (settings == null)
                return null;

            IDELevelProjectInfoForPropertyEditing ideInfo = null;
            var provider = projectHost as ProjectSettingsProvider;
            if (provider != null && refreshIdeInfo)
            {
                ideInfo = provider.GetIdeLevelProjectInfo(null);
                // Without fresh IDE info or a cached context there is nothing to compare, so only
                // the alias table check can discard the context.
                IDELevelProjectInfoForBuilding cachedInfo = ideInfo == null ? null : projectContext?.GetIdeLevelInfo();
                if (cachedInfo != null && (ideInfo.ConfigurationNameOverride != cachedInfo.ConfigurationNameOverride || ideInfo.ExplicitPlatformName != cachedInfo.ExplicitPlatformName))
                    projectContext = null;
                else if (aliasTableTime != ExtensibilityHelper.Host.GetAliasService().Aliases.GetLastModified())
                    projectContext = null;
            }

            if (projectContext == null)
            {
                IProjectItem projectItem;
                // The project item comes from the ProjectInfo's base project, or failing that from
                // the DTE project behind the hierarchy root.
                if (projectHost == null)
                    projectItem = null;
                else
                {
                    IProjectBase baseProject = projectHost.GetBaseProject();
                    projectItem = baseProject == null ? null : ProjectItemFactory.Create(baseProject);
                }

                object extObject;
                if (projectItem == null && ErrorHandler.Succeeded(hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out extObject)))
                {
                    var dteProject = extObject as EnvDTE.Project;
                    if (dteProject != null)
                        projectItem = tracker._owner.FindProjectItem(dteProject, true);
                }

                // Stamping the alias table time here lets a later refresh tell whether aliases
                // changed since this build.
                aliasTableTime = ExtensibilityHelper.Host.GetAliasService().Aliases.GetLastModified();
                projectContext = new ProjectContext(settings, null, ideInfo ?? IdeInfoBuilder.Build(projectItem, true), true, null, ContextCreationFlags.None, null);
            }
            else if (ideInfo != null)
            {
                Log.ProjectContexts.LogMessage("Recomputing IDE-level info for a cached project context...");
                projectContext.UpdateIdeLevelInfo(ideInfo);
            }

            return projectContext;
        }

        public string Name
        {
            get
            {
                object obj;
                // Cached after the first non-null result; a failed or null lookup is retried on
                // the next read.
                if (name == null && ErrorHandler.Succeeded(hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_Name, out obj)))
                    name = obj?.ToString();
                return name;
            }
        }

        public EnvDTE.Project Project
        {
            get
            {
                object obj;
                if (ErrorHandler.Succeeded(hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out obj)))
                {
                    var project = obj as EnvDTE.Project;
                    if (project != null)
                        return project;
                }
                return null;
            }
        }

        public bool HasCustomization
        {
            get
            {
                // True when the settings define any custom shortcuts; otherwise true only when
                // they name a non-empty project extension.
                if (DataExtensions.IsNullOrEmpty(Settings?.CustomShortcuts?.Shortcuts))
                    return !string.IsNullOrEmpty(Settings?.ProjectExtension);
                return true;
            }
        }

        /// <summary>
        /// The startup and current filters compare against the shell's current hierarchies; any
        /// other filter counts every context that has not been invalidated.
        /// </summary>
        public bool IsActiveFor(ProjectScopeFilter filter)
        {
            switch (filter)
            {
                case ProjectScopeFilter.ActiveProject:
                    return tracker._owner.Package.CommandManager.StartupProject.Hierarchy == hierarchy;
                case ProjectScopeFilter.HorizontalContext:
                    return tracker._owner.Package.CommandManager.CurrentProjectHierarchy == hierarchy;
                default:
                    return !IsInvalidated;
            }
        }

        /// <summary>
        /// Locates the settings file again only when flagged, then reloads it only if the path or
        /// its last write time changed; otherwise the cached object is returned.
        /// </summary>
        private VisualGDBProjectSettings2 ReadSettings()
        {
            if (settingsLoaded)
            {
                object obj;
                EnvDTE.Project project = null;
                if (ErrorHandler.Succeeded(hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out obj)))
                    project = obj as EnvDTE.Project;

                if (project != null)
                    settingsFileInfo = SettingsFileLocator.Locate(ProjectFileHelpers.GetProjectFile(project, false, null));
                else
                    settingsFileInfo = default(ProjectSettingsFileInfo);
            }

            lastSettingsCheck = DateTime.Now;
            ProjectSettingsFileInfo info = settingsFileInfo;
            // A settings file with this extension yields no settings.
            if (info.SettingsFile?.EndsWith(".vkrnlrelease") ?? false)
                return null;

            if (info.SettingsFile == cachedSettings?.SavedFileName && FileTimes.GetLastWriteTime(info.SettingsFile) == settingsFileTime)
                return cachedSettings;

            // The old ProjectContext was built from the previous settings, so it is disposed
            // before new settings load, even if the file turns out to be missing.
            projectContext?.Dispose();
            projectContext = null;
            try
            {
                if (!info.SettingsFileExists)
                    return null;

                VisualGDBProjectSettings2 settings = SettingsLoader.Load(info);
                settingsFileTime = FileTimes.GetLastWriteTime(info.SettingsFile);
                return settings;
            }
            catch (Exception ex)
            {
                Log.Settings.LogException(ex, "failed to load settings for project");
            }
            return null;
        }

        public bool IsInvalidated { get; private set; }

        /// <summary>
        /// IsInvalidated is never cleared, so an invalidated context stays inactive under the
        /// all-projects filter.
        /// </summary>
        protected void Invalidate()
        {
            IsInvalidated = true;
            projectContext?.Dispose();
            projectContext = null;
        }

        private void OnProviderSettingsChanged(object sender, EventArgs e)
        {
            OnSettingsInvalidated();
        }
    }

    /// <summary>
    /// Adds smart terminal state to a project context: a terminal context built from settings, and
    /// an event through which listeners fill that context before saving or learn of reloads.
    /// </summary>
    private class ProjectSmartTerminalContext : ProjectContextBase, IDisposable, ISmartTerminalProject
    {
        private ProjectLevelSmartTerminalContext lastKnownContext;

        public ProjectSmartTerminalContext(SmartTerminalProjectTracker tracker, IVsHierarchy hierarchy)
            : base(tracker, hierarchy)
        {
        }

        public void Dispose()
        {
            Invalidate();
        }

        /// <summary>
        /// Saving first keeps terminal changes made since the last save from being lost when the
        /// cache is dropped.
        /// </summary>
        public void ReloadSettings()
        {
            SaveSettings(TerminalProjectSaveFlags.None);
            OnSettingsInvalidated();
        }

        protected override void OnSettingsInvalidated()
        {
            base.OnSettingsInvalidated();
            lastKnownContext = null;
            // Listeners are told after the cached terminal context is gone, so their next read
            // rebuilds it from fresh settings.
            TerminalProjectEvent?.Invoke(this, new SmartTerminalProjectEvent.ProjectReloaded());
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Tries the build directory from the project context, then the DTE project file's folder,
        /// then the hierarchy's project directory, and finally a default path. Any failure in the
        /// first step, including a missing context, is logged and falls through.
        /// </summary>
        public DocumentPath BaseDirectory
        {
            get
            {
                try
                {
                    ProjectContext context = GetProjectContext(false);
                    return DocumentPathBuilder.Build(context.BuildDirectory, context.GetPathMapping());
                }
                catch (Exception ex)
                {
                    Log.Terminal.LogException(ex, "failed to compute base directory for " + Name);
                }
                var project = Project;
                if (project != null)
                    return new DocumentPath(Path.GetDirectoryName(project.FullName), null, null);
                if (ErrorHandler.Succeeded(hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ProjectDir, out object dir)) && dir is string dirPath)
                    return new DocumentPath(dirPath, null, null);
                return default(DocumentPath);
            }
        }

        /// <summary>
        /// Built once from the settings' terminal settings and preferences plus artifacts collected
        /// from the project context, and kept until settings are invalidated; null when there are
        /// no settings.
        /// </summary>
        public ProjectLevelSmartTerminalContext LastKnownContext
        {
            get
            {
                if (lastKnownContext != null)
                    return lastKnownContext;

                VisualGDBProjectSettings2 settings = Settings;
                if (settings == null)
                    return null;

                ProjectContext context = GetProjectContext(false);
                var artifacts = new List<ProjectLevelSmartTerminalContext.IProjectLevelArtifact>();
                context.CollectTerminalArtifacts(artifacts);
                lastKnownContext = new ProjectLevelSmartTerminalContext(artifacts)
                {
                    Settings = settings.SmartTerminalSettings,
                    LocalPreferences = settings.Preferences.Terminal
                };
                return lastKnownContext;
            }
        }

        public event SmartTerminalEventHandler<ISmartTerminalProject, SmartTerminalProjectEvent> TerminalProjectEvent;

        public void OpenEnvironmentSetEditor()
        {
            // Pushes the current terminal state into the settings before the editor opens the
            // file; DeferSave only affects provider-backed projects, which are then marked dirty
            // but not committed.
            SaveSettings(TerminalProjectSaveFlags.DeferSave);
            var settings = Settings;
            if (settings == null)
                return;
            ExtensibilityHelper.Host.GetPropertyPageService().OpenSettingsFile(settings.SavedFileName, true, typeof(VisualGDB.Common_GUI.WPF.Property_pages.SmartTerminalSettingsPage.Stub));
        }

        public override void SaveSettings(TerminalProjectSaveFlags flags)
        {
            // Listeners first copy their live state into LastKnownContext, which is then written
            // into the settings.
            FillTerminalContext();
            VisualGDBProjectSettings2 settings = Settings;
            if (settings != null)
            {
                settings.Preferences.Terminal = LastKnownContext.LocalPreferences;
                settings.SmartTerminalSettings = LastKnownContext.Settings;
                var provider = projectHost as ProjectSettingsProvider;
                if (provider != null)
                {
                    provider.MarkSettingsDirty();
                    // Provider-backed projects are marked dirty and committed unless DeferSave is
                    // set; others write their settings file directly, and SaveOrThrow may throw to
                    // the caller.
                    if ((flags & TerminalProjectSaveFlags.DeferSave) == 0)
                        provider.CommitSettings();
                }
                else
                    settings.SaveOrThrow();
            }
        }

        public void FillTerminalContext()
        {
            var fillEvent = new SmartTerminalProjectEvent.FillContext(LastKnownContext);
            TerminalProjectEvent?.Invoke(this, fillEvent);
        }

        /// <summary>
        /// Skips saving when no terminal context is cached, since there is no terminal state to
        /// persist.
        /// </summary>
        public void SaveIfContextCached()
        {
            if (lastKnownContext != null)
                SaveSettings(TerminalProjectSaveFlags.None);
        }

        /// <summary>
        /// Does nothing for projects without a settings provider.
        /// </summary>
        public void MarkDirty()
        {
            var provider = projectHost as ProjectSettingsProvider;
            if (provider != null)
                provider.MarkSettingsDirty();
        }
    }
}
