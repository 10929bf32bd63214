/*
 * Tracks the projects of the open solution as per-hierarchy contexts that cache their settings and
 * the build configuration derived from them, and exposes those contexts to the terminal feature.
 * Project load monitor events only mark the project list dirty. The next AllProjects read then
 * re-enumerates the solution, creates contexts for new hierarchies and disposes those that have
 * left. Each context re-reads its settings at most every 3 seconds unless invalidated, reloads the
 * file only when its path or write time changed, and drops its cached build configuration on every
 * reload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using MeldeTia.Tools;
using GardaTec.Terminal;
using ZalmeZa.Documents;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Common_GUI.WPF.Property_pages;
using ProjectScopeFilter = VisualGDB.VisualGDBSettings.CommonSettings.ProjectScopeFilter;

internal class ProjectContextTracker : IDisposable
{
    AddIn _Controller;
    readonly IVsSolution mSolutionService;

    /// <summary>
    /// The cached fields form a chain: settingsFileInfo locates the file, settings and fileDate
    /// hold its last load, and cachedContext is built from those settings, so it must be disposed
    /// and cleared whenever they are reloaded.
    /// </summary>
    public abstract class ProjectContext
    {
        readonly ProjectContextTracker tracker;
        readonly public IVsHierarchy Hierarchy;
        readonly public CMakeProjectModel loadedProject;

        VisualGDBProjectSettings2 settings;
        DateTime fileDate;
        DateTime lastSettingsReadTime;
        protected bool settingsStale;
        ProjectConfiguration cachedContext;
        DateTime lastAliasUpdateTime;
        string cachedName;
        ProjectSettingsFileInfo settingsFileInfo;

        public abstract void SaveSettings(TerminalProjectSaveFlags saveFlags);

        protected ProjectContext(ProjectContextTracker tracker, IVsHierarchy hierarchy)
        {
            // Starting stale makes the first Settings read locate and load the settings file.
            settingsStale = true;
            this.tracker = tracker;
            Hierarchy = hierarchy;
            // Only ProjectNode hierarchies carry a model. When that model is a PresetsService, the
            // next statement registers OnProjectSettingsChanged with it, so model changes
            // invalidate the cached state.
            loadedProject = (hierarchy as ProjectNode)?.BusinessObject;
            (loadedProject as PresetsService)?.SetTitleUpdater(OnProjectSettingsChanged);
        }

        protected virtual void OnSettingsInvalidated()
        {
            settingsStale = true;
        }

        public VisualGDBProjectSettings2 Settings => GetSettings();

        private VisualGDBProjectSettings2 GetSettings()
        {
            // Model-backed projects always supply settings from the model and bypass the time
            // cache and file loading below.
            if (loadedProject is PresetsService presets)
                return presets.GetSettings();
            // Cached settings are reused unless invalidated or HasElapsed reports the 3000 ms
            // window as passed. Even then, ComputeSettings may return the same object if the file
            // is unchanged.
            if (!settingsStale && !DateTimeExtensions2.HasElapsed(lastSettingsReadTime, 3000))
                return settings;

            settings = ComputeSettings();
            settingsStale = false;
            return settings;
        }

        public ProjectConfiguration GetBuildContext(bool computeIDEInfoIfNeeded = false)
        {
            // Settings are null when there is no file, the load failed or the path has the
            // excluded suffix, and then there is no build context.
            var settings = GetSettings();
            
            if (settings == null)
                return null;

            IDELevelProjectInfoForPropertyEditing ide = null;

            // IDE-level info is computed only on request and only for model-backed projects. A
            // changed configuration name override or explicit platform discards the cached context
            // so it is rebuilt.
            if (loadedProject is PresetsService presets && computeIDEInfoIfNeeded)
            {
                ide = presets.ComputeIDELevelProjectInfo(null);
                if (ide != null)
                {
                    var prev = ((ProjectContext4)cachedContext)?.IdeInfo;
                    if (prev != null && (prev.ConfigurationNameOverride != ide.ConfigurationNameOverride || prev.ExplicitPlatformName != ide.ExplicitPlatformName))
                        cachedContext = null;
                }

                // lastAliasUpdateTime records the alias store timestamp at build time, so any
                // later change to that store also forces a rebuild.
                if (lastAliasUpdateTime != AppHost.ActionRunner.Stores.AliasStore.GetTimestamp())
                    cachedContext = null;
            }

            if (cachedContext == null)
            {
                // Project info comes from the model's core project if there is one, otherwise from
                // wrapping the DTE project behind the hierarchy root. If neither exists,
                // GetPropertyEditingInfo is passed a null target.
                IProjectInfo projectInfo = null;
                var coreProject = loadedProject?.GetCoreProject();
                if (coreProject != null)
                    projectInfo = ProjectInfoAdapter.Create(coreProject);

                if (projectInfo == null && ErrorHandler.Succeeded(Hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out var extObject)) && extObject is EnvDTE.Project dteProject)
                    projectInfo = tracker._Controller.WrapProject(dteProject, true);

                lastAliasUpdateTime = AppHost.ActionRunner.Stores.AliasStore.GetTimestamp();
                // A project that the package loads itself gives its property-editing info from its model (as DebugIntegration's
                // project lookup does); the others through their VC project.
                cachedContext = new ProjectConfiguration(settings, null,
                    ide ?? DebugInfoBuilder.GetPropertyEditingInfo(coreProject != null ? new CMakeConfiguration2(coreProject) : projectInfo == null ? null : new BuildTarget3(projectInfo.FullName, VCProjectAdapter.FromNativeProject(projectInfo.NativeProject)) { ActiveConfiguration = projectInfo.ActiveConfiguration.NameIncludingPlatform }, true), true, null, ContextFlags.None);
            }
            else if (ide != null)
            {
                // A cached context whose configuration and platform names did not change keeps its
                // identity and only has its IDE info replaced.
                Diagnostics2.Log.Info("Recomputing IDE-level info for a cached project context...");
                cachedContext.SetIDEInfo(ide);
            }

            return cachedContext;
        }
        
        public string Name
        {
            get
            {
                // The name is read on the first successful lookup and never refreshed afterwards.
                if (cachedName == null && ErrorHandler.Succeeded(Hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_Name, out var name)))
                    cachedName = name?.ToString();
                return cachedName;
            }
        }

        public EnvDTE.Project Project
        {
            get
            {
                // Unlike Name, this value is queried from the hierarchy on every access.
                if (ErrorHandler.Succeeded(Hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out var obj)) && obj is EnvDTE.Project proj)
                    return proj;
                return null;
            }
        }

        public bool HasProjectCustomization => !(Settings?.CustomShortcuts?.Shortcuts).IsNullOrEmpty() || !string.IsNullOrEmpty(Settings?.ProjectExtension);

        public bool IsInScope(ProjectScopeFilter filter) {
            switch (filter)
            {
                case ProjectScopeFilter.ActiveProject:
                    // These cases use the same shell properties as GetActiveContext and
                    // GetStartupContext. Any other filter accepts every context that is not
                    // closed.
                    return tracker._Controller.Package.CommandManager.CurrentStartupProject.Hierarchy == Hierarchy;
                case ProjectScopeFilter.SelectedProject:
                    return tracker._Controller.Package.CommandManager.SelectedHierarchy == Hierarchy;
                default:
                    return !IsClosed;
            }
        }

        VisualGDBProjectSettings2 ComputeSettings()
        {
            // The settings file location is looked up again only after invalidation. A plain
            // 3-second expiry reuses settingsFileInfo and just rechecks the file.
            if (settingsStale)
            {
                if (ErrorHandler.Succeeded(Hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int) __VSHPROPID.VSHPROPID_ExtObject, out var p)) && p is EnvDTE.Project pr)
                    settingsFileInfo = LaunchSettings.ToSettingsFileInfo(ProjectLocator.GetLaunchSettings(pr, false, null));
                else
                    settingsFileInfo = new ProjectSettingsFileInfo();
            }

            lastSettingsReadTime = DateTime.Now;
            var info = settingsFileInfo;

            // A settings path with this suffix yields no settings.
            if (info.SettingsFile?.EndsWith(".vkrnlrelease") ?? false)
                return null;

            // The same path with the same last-write time as the loaded copy returns the existing
            // object, so the cached build context stays valid.
            if (info.SettingsFile == settings?.SavedFileName && Cleaner.GetLastWriteTimeOrDefault(info.SettingsFile) == fileDate)
                return settings;

            ((ProjectContext4)cachedContext)?.Dispose();
            // Reaching this point means the file is new or changed, so the build context derived
            // from the old settings is disposed first.
            cachedContext = null;

            try
            {
                // A missing file or a load error gives null, which GetSettings caches like any
                // result until the next invalidation or expiry.
                if (!info.SettingsFileExists)
                    return null;
                var result = ProjectFileHelper.LoadSettings(info);
                fileDate = Cleaner.GetLastWriteTimeOrDefault(info.SettingsFile);
                return result;
            }
            catch (Exception ex)
            {
                Diagnostics2.Log.Error(ex, "failed to load settings for project");
            }
            return null;
        }

        public bool IsClosed { get; private set; }

        protected void Close()
        {
            // A closed context falls out of the all-projects scope in IsInScope.
            IsClosed = true;
            ((ProjectContext4)cachedContext)?.Dispose();
            cachedContext = null;
        }

        private void OnProjectSettingsChanged(object sender, EventArgs e)
        {
            OnSettingsInvalidated();
        }
    }

    /// <summary>
    /// Context kept by the tracker that also acts as a terminal project. It holds a lazily built
    /// terminal context whose state is written back into the project settings on save.
    /// </summary>
    private class LoadedProjectContext : ProjectContext, IDisposable, ISmartTerminalProject
    {
        ProjectLevelSmartTerminalContext _context;
        event SenderEventHandler<ISmartTerminalProject, SmartTerminalProjectEvent> terminalEvent;

        public LoadedProjectContext(ProjectContextTracker tracker, IVsHierarchy hierarchy) : base(tracker, hierarchy)
        {
        }

        public void Dispose()
        {
            Close();
        }

        public void Reload()
        {
            // Saving first preserves the current terminal state before the cached settings and
            // terminal context are dropped.
            SaveSettings(TerminalProjectSaveFlags.None);
            OnSettingsInvalidated();
        }

        protected override void OnSettingsInvalidated()
        {
            base.OnSettingsInvalidated();
            // Clearing the terminal context makes LastKnownContext rebuild it from the new
            // settings, and subscribers are told through ProjectReloaded.
            _context = null;
            terminalEvent?.Invoke(this, new SmartTerminalProjectEvent.ProjectReloaded());
        }

        public override string ToString()
        {
            return Name;
        }

        public DocumentPath BaseDirectory
        {
            get
            {
                try
                {
                    // A null build context (no settings) throws here and is logged like any other
                    // failure. The code then falls back to the project file's folder, then the
                    // hierarchy's project directory, then a default path.
                    var context = GetBuildContext(false);
                    return RemotePathHelpers.CreateDocumentPath(context.BuildHost, context.BuildDirectory);
                }
                catch (Exception ex)
                {
                    Diagnostics2.Log.Error(ex, "failed to compute base directory for " + Name);
                }
                var project = Project;
                if (project != null)
                    return new DocumentPath(Path.GetDirectoryName(project.FullName), null, null);
                if (ErrorHandler.Succeeded(Hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ProjectDir, out object dir)) && dir is string dirPath)
                    return new DocumentPath(dirPath, null, null);
                return default(DocumentPath);
            }
        }

        public ProjectLevelSmartTerminalContext LastKnownContext
        {
            get
            {
                // The terminal context is built once from the settings and build artifacts and
                // reused until OnSettingsInvalidated clears it. It is null while there are no
                // settings.
                if (_context != null)
                    return _context;

                var settings = Settings;

                if (settings == null)
                    return null;

                var proj = GetBuildContext(false);
                var artifacts = new List<ProjectLevelSmartTerminalContext.IProjectLevelArtifact>();

                proj.CollectBuildArtifacts(artifacts);

                return _context = new ProjectLevelSmartTerminalContext(artifacts)
                {
                    Settings = settings.SmartTerminalSettings,
                    LocalPreferences = settings.Preferences.Terminal,
                };
            }
        }

        public event SenderEventHandler<ISmartTerminalProject, SmartTerminalProjectEvent> TerminalProjectEvent
        {
            add { terminalEvent += value;} remove { terminalEvent -= value; }
        }

        public void OpenEnvironmentSetEditor()
        {
            // The current terminal state is pushed into the settings before the properties page
            // for the saved settings file opens. Model-backed projects skip writing files here.
            SaveSettings(TerminalProjectSaveFlags.SkipSavingFiles);
            var settings = Settings;
            if (settings == null)
                return;
            AppHost.Instance.OpenProjectProperties(settings.SavedFileName, true, typeof(SmartTerminalSettingsPage.Stub));
        }

        public override void SaveSettings(TerminalProjectSaveFlags saveFlags)
        {
            // Subscribers enrich the terminal context first, and its preferences and settings are
            // then copied into the project settings. Model-backed projects are marked modified and
            // saved unless SkipSavingFiles is set, while other projects write their file directly.
            FillTerminalContext();

            var settings = Settings;
            if (settings != null)
            {
                settings.Preferences.Terminal = LastKnownContext.LocalPreferences;
                settings.SmartTerminalSettings = LastKnownContext.Settings;

                if (loadedProject is PresetsService presets)
                {
                    presets.OnPropertiesModified();
                    if ((saveFlags & TerminalProjectSaveFlags.SkipSavingFiles) == 0)
                        presets.SaveProject();
                }
                else
                    settings.SaveOrThrow();
            }
        }

        /// <summary>
        /// Notify other components that they can enrich the terminal context or adjust terminal settings
        /// </summary>
        public void FillTerminalContext()
        {
            var evt = new SmartTerminalProjectEvent.FillContext(LastKnownContext);
            terminalEvent?.Invoke(this, evt);
        }

        public void SaveIfLoaded()
        {
            // Without a built terminal context there is no terminal state to write back.
            if (_context != null)
                SaveSettings(TerminalProjectSaveFlags.None);
        }

        public void MarkDirty()
        {
            if (loadedProject is PresetsService presets)
                presets.OnPropertiesModified();
        }
    }

    /// <summary>
    /// The solution was opened or closed: the list of its projects changed.
    /// </summary>
    public event EventHandler ProjectsChanged;

    public ProjectContextTracker(AddIn controller)
    {
        _Controller = controller;
        
        // Construction fails outright when the solution service is unavailable.
        mSolutionService = controller.Package.GetService<SVsSolution, IVsSolution>() ?? throw new Exception("Missing SVsSolution");

        // The load, ready, open and close handlers only mark the list dirty (close also saves that
        // project's terminal state). The two build events raise ProjectsChanged.
        controller.Package.ProjectLoadMonitor.HierarchyProjectOpened += OnProjectLoaded;
        controller.Package.ProjectLoadMonitor.ProjectReady += OnDTEProjectCoreRecached;
        controller.Package.ProjectLoadMonitor.HierarchyOpened += OnSolutionProjectOpened;
        controller.Package.ProjectLoadMonitor.HierarchyClosed += OnSolutionProjectClosing;
        controller.Package.ProjectLoadMonitor.BuildFinished += OnSolutionClosing;
        controller.Package.ProjectLoadMonitor.BuildStarted += OnModificationsReverted;
        
        // A startup project change reloads that project's context, saving its terminal state and
        // dropping its cached settings.
        controller.StartupProjectChanged += OnHierarchyClosed;
    }

    public void OnHierarchyClosed(IVsHierarchy hierarchy)
    {
        if (hierarchy != null)
            mProjects.GetOrDefault(hierarchy)?.Reload();
    }

    public void ReleaseProject(EnvDTE.Project project)
    {
        // Each context's DTE project, read fresh from its hierarchy, is compared with the given
        // one, and every match is reloaded.
        foreach (var kv in mProjects)
            if (kv.Value?.Project == project)
                kv.Value.Reload();
    }

    /// <summary>
    /// Values can be null: hierarchies that fail IsValidProjectToTrack are stored as null, which
    /// keeps them from being rechecked. WhereNotNullArray filters them from results.
    /// </summary>
    Dictionary<IVsHierarchy, LoadedProjectContext> mProjects = new Dictionary<IVsHierarchy, LoadedProjectContext>();
    /// <summary>
    /// Starts dirty so that the first AllProjects read enumerates the solution.
    /// </summary>
    bool mProjectsListDirty = true;
    
    static readonly public Guid ProjectTypeGuid = new Guid(@"8bc9ceb8-8b4a-11d0-8d11-00a0c91bc942");

    static bool IsValidProjectToTrack(IVsHierarchy hierarchy)
    {
        // Package-loaded project nodes are always tracked. Other hierarchies are tracked only when
        // their type GUID equals ProjectTypeGuid.
        if (hierarchy is ProjectNode)
            return true;

        hierarchy.GetGuidProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_TypeGuid, out var guid);
        if (guid == ProjectTypeGuid)
            return true;

        return false;
    }

    LoadedProjectContext CreatePI(IVsHierarchy hierarchy)
    {
        return IsValidProjectToTrack(hierarchy) ? new LoadedProjectContext(this, hierarchy) : null;
    }

    public ProjectContext[] GetAllContexts()
    {
        return AllProjects;
    }

    private LoadedProjectContext[] AllProjects
    {
        get
        {
            // While the list is clean, the dictionary is returned without querying the solution.
            if (!mProjectsListDirty)
                return mProjects.Values.WhereNotNullArray();

            var emptyGuid = Guid.Empty;
            // Every known hierarchy starts as a removal candidate. Those the solution still
            // enumerates are struck off, and the rest are disposed and removed below.
            var remaining = mProjects.Keys.ToHashSet();

            if (ErrorHandler.Succeeded(mSolutionService.GetProjectEnum((uint) __VSENUMPROJFLAGS.EPF_ALLINSOLUTION, ref emptyGuid, out var penum)) && penum != null)
            {
                IVsHierarchy[] arr = new IVsHierarchy[1];
                // Projects are fetched one per call, and enumeration stops at the first failure,
                // empty fetch or null entry.
                while (ErrorHandler.Succeeded(penum.Next(1, arr, out uint l)) && l == 1 && arr[0] != null)
                {
                    if (mProjects.TryGetValue(arr[0], out var pi))
                        remaining.Remove(arr[0]);
                    else
                        mProjects[arr[0]] = CreatePI(arr[0]);
                }
            }

            foreach (var rem in remaining)
            {
                mProjects.GetOrDefault(rem)?.Dispose();
                mProjects.Remove(rem);
            }
            mProjectsListDirty = false;
            return mProjects.Values.WhereNotNullArray();
        }
    }

    public ISmartTerminalProject[] GetTerminalProjects()
    {
        return AllProjects;
    }
    
    public ProjectContext GetActiveContext()
    {
        // The last result is returned again while the startup hierarchy is unchanged. A new
        // hierarchy gets its dictionary entry, created if absent, which is null for untracked
        // hierarchies.
        var hierarchy = _Controller.Package.CommandManager.CurrentStartupProject.Hierarchy;
        if (hierarchy == mActiveProject?.Hierarchy)
            return mActiveProject;
        return mActiveProject =
            (hierarchy == null) ? null : mProjects.GetOrInsert(hierarchy, CreatePI);
    }

    public ProjectContext GetStartupContext()
    {
        // Same caching as GetActiveContext, but keyed on the selected hierarchy.
        var hierarchy = _Controller.Package.CommandManager.SelectedHierarchy;
        if (hierarchy == mStartupProject?.Hierarchy)
            return mStartupProject;
        return mStartupProject =
            (hierarchy == null) ? null : mProjects.GetOrInsert(hierarchy, CreatePI);
    }

    ProjectContext mActiveProject, mStartupProject;

    private void OnProjectLoaded(CMakeProjectModel project)
    {
        ClearCachedState();
    }

    private void OnDTEProjectCoreRecached(EnvDTE.Project project)
    {
        ClearCachedState();
    }

    void OnSolutionProjectOpened(IVsHierarchy hierarchy, bool added)
    {
        ClearCachedState();
    }

    private void OnSolutionProjectClosing(IVsHierarchy hierarchy, bool added)
    {
        // The closing project's terminal state is saved before marking the list dirty, because the
        // next AllProjects read disposes contexts whose hierarchy has left the solution.
        if (hierarchy != null)
            mProjects.GetOrDefault(hierarchy)?.SaveIfLoaded();
        ClearCachedState();
    }

    private void OnSolutionClosing()
    {
        ProjectsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnModificationsReverted()
    {
        ProjectsChanged?.Invoke(this, EventArgs.Empty);
    }

    void ClearCachedState()
    {
        mProjectsListDirty = true;
    }

    public ProjectContext[] GetContextsForScope(ProjectScopeFilter filter)
    {
        // The active and selected scopes yield at most one context, or none when there is no such
        // hierarchy or it is untracked.
        switch(filter)
        {
            case ProjectScopeFilter.ActiveProject:
                return new[]{GetActiveContext()}.WhereNotNullArray();
            case ProjectScopeFilter.SelectedProject:
                return new[]{GetStartupContext()}.WhereNotNullArray();
        }

        return GetAllContexts().WhereNotNullArray();
    }

    public void Dispose()
    {
        // Detaches every handler the constructor attached, then disposes each context.
        _Controller.Package.ProjectLoadMonitor.HierarchyProjectOpened -= OnProjectLoaded;
        _Controller.Package.ProjectLoadMonitor.ProjectReady -= OnDTEProjectCoreRecached;
        _Controller.Package.ProjectLoadMonitor.HierarchyOpened -= OnSolutionProjectOpened;
        _Controller.Package.ProjectLoadMonitor.HierarchyClosed -= OnSolutionProjectClosing;
        _Controller.Package.ProjectLoadMonitor.BuildFinished -= OnSolutionClosing;
        _Controller.Package.ProjectLoadMonitor.BuildStarted -= OnModificationsReverted;

        _Controller.StartupProjectChanged -= OnHierarchyClosed;

        foreach (var pi in mProjects.Values)
            pi?.Dispose();
        mProjects.Clear();
    }
}
