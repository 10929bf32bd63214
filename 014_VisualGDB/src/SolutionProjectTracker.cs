/*
 * Keeps a lazily refreshed map from Visual Studio project hierarchies to per-project contexts that
 * cache settings and build contexts, and exposes them as the solution's project list and as smart
 * terminal projects. Load, unload and startup-project events only mark the list outdated. The list
 * is rebuilt from the solution on the next ListUsableProjects call. Each ProjectContext re-reads
 * its settings file when reloaded, or when its last fetch is older than 3000 and the file's write
 * time has changed. SmartTerminalProjectContext adds terminal state that is saved back into those
 * settings before a reload or disable. Dispose detaches every handler the constructor attached and
 * disposes all cached contexts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using MeldeTia.Tools;
using GardaTec.Terminal;
using ZalmeZa.Documents;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Common_GUI.WPF.Property_pages;
using VisualGDB.VisualGDBSettings;

internal class SolutionProjectTracker : IDisposable
{
	IdeCommandSet _Driver;
	readonly IVsSolution _Solution;
	ProjectContext _CachedActiveProject, _CachedSelectedProject;

	public SolutionProjectTracker(IdeCommandSet commandSet)
	{
		_Driver = commandSet;
		// The tracker cannot work without the solution service, so construction fails rather than
		// leaving _Solution null.
		_Solution = commandSet.PackageCommon.GetService<SVsSolution, IVsSolution>() ?? throw new Exception("Missing SVsSolution");

		commandSet.PackageCommon.ProjectLoadMonitor.ProjectReferenceLoaded += ProjectReferenceLoaded;
		commandSet.PackageCommon.ProjectLoadMonitor.StartProjectChanged += StartProjectChanged;
		commandSet.PackageCommon.ProjectLoadMonitor.AfterProjectLoadCompleted += AfterProjectLoadCompleted;
		commandSet.PackageCommon.ProjectLoadMonitor.AfterDeactivatedProject += AfterDeactivatedProject;
		commandSet.PackageCommon.ProjectLoadMonitor.OpenSolutionCompleted += OpenSolutionCompleted;
		commandSet.PackageCommon.ProjectLoadMonitor.SolutionCloseCompleted += SolutionCloseCompleted;
		commandSet.StartupHierarchyChanged += OnHierarchyReloaded;
	}

	/// <summary>
	/// Only reloads a context that is already cached. An unknown hierarchy is not added here.
	/// </summary>
	public void OnHierarchyReloaded(IVsHierarchy hier)
	{
		if (hier != null)
			_CachedProjects.GetOrDefault(hier)?.Reload();
	}

	/// <summary>
	/// Matches by reference against each cached context's DTE project, so every context wrapping
	/// that project is reloaded. Null entries for incompatible hierarchies are skipped.
	/// </summary>
	public void InvalidateProject(EnvDTE.Project project)
	{
		foreach (var p in _CachedProjects)
			if (p.Value?.VsProject == project)
				p.Value.Reload();
	}

	/// <summary>
	/// Virtual project nodes always qualify. Any other hierarchy qualifies only when its root type
	/// GUID equals ProjectTypeGuid.
	/// </summary>
	static bool IsCompatible(IVsHierarchy hier)
	{
		if (hier is VirtualProjectNode)
			return true;

		System.Guid typeID;
		hier.GetGuidProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_TypeGuid, out typeID);
		if (typeID == ProjectTypeGuid)
			return true;

		return false;
	}

	public ProjectContext[] GetAllProjects()
	{
		var result = ListUsableProjects();
		return result;
	}

	/// <summary>
	/// While the list is current, the dictionary is returned as-is without enumerating the
	/// solution.
	/// </summary>
	private SmartTerminalProjectContext[] ListUsableProjects()
	{
		if (!_CachedProjectsOutdated)
			return _CachedProjects.Values.WhereNotNullArray();

		IEnumHierarchies e;
		Guid g = new Guid();

		// Starts with every cached hierarchy as a removal candidate. Each hierarchy the solution
		// still enumerates is struck off, and whatever remains is disposed and removed below.
		var Deleted = _CachedProjects.Keys.ToHashSet();
		if (ErrorHandler.Succeeded(_Solution.GetProjectEnum((uint)__VSENUMPROJFLAGS.EPF_LOADEDINSOLUTION, ref g, out e)) && e != null)
		{
			IVsHierarchy[] h = new IVsHierarchy[1];
			uint Fetched;
			while (ErrorHandler.Succeeded(e.Next(1, h, out Fetched)) && Fetched == 1 && h[0] != null)
			{
				// Hierarchies not seen before are stored even when CreateProjectContext returns
				// null, so incompatible projects are not re-checked on each refresh.
				// WhereNotNullArray hides those null entries.
				if (_CachedProjects.TryGetValue(h[0], out SmartTerminalProjectContext existing))
					Deleted.Remove(h[0]);
				else
					_CachedProjects[h[0]] = CreateProjectContext(h[0]);
			}
		}
		foreach (var d in Deleted)
		{
			_CachedProjects.GetOrDefault(d)?.Dispose();
			_CachedProjects.Remove(d);
		}
		_CachedProjectsOutdated = false;
		return _CachedProjects.Values.WhereNotNullArray();
	}

	SmartTerminalProjectContext CreateProjectContext(IVsHierarchy hier)
	{
		if (IsCompatible(hier))
			return new SmartTerminalProjectContext(this, hier);
		return null;
	}

	public ISmartTerminalProject[] GetTerminalProjects()
	{
		ISmartTerminalProject[] result = ListUsableProjects();
		return result;
	}

	public event EventHandler ProjectsChanged;

	/// <summary>
	/// Returns the cached context while the active hierarchy is unchanged. When it changes, the
	/// context is taken from the shared map or created through CreateProjectContext. For an
	/// incompatible hierarchy this yields null.
	/// </summary>
	public ProjectContext GetActiveProject()
	{
		var hierarchy = _Driver.PackageCommon.CommandManager.ActiveProjectInfo.Hierarchy;
		if (hierarchy == _CachedActiveProject?.Hierarchy)
			return _CachedActiveProject;

		if (hierarchy == null)
			_CachedActiveProject = null;
		else
			_CachedActiveProject = _CachedProjects.GetOrInsert(hierarchy, CreateProjectContext);
		return _CachedActiveProject;
	}

	/// <summary>
	/// Same caching scheme as GetActiveProject, but for the hierarchy selected in the IDE.
	/// </summary>
	public ProjectContext GetSelectedProject()
	{
		var hierarchy = _Driver.PackageCommon.CommandManager.SelectedHierarchy;
		if (hierarchy == _CachedSelectedProject?.Hierarchy)
			return _CachedSelectedProject;

		if (hierarchy == null)
			_CachedSelectedProject = null;
		else
			_CachedSelectedProject = _CachedProjects.GetOrInsert(hierarchy, CreateProjectContext);
		return _CachedSelectedProject;
	}

	void MarkProjectListOutdated() { _CachedProjectsOutdated = true; }

	/// <summary>
	/// Active and selected scopes wrap a single, possibly null, context. The final filter turns a
	/// missing context into an empty array rather than an array holding null.
	/// </summary>
	public ProjectContext[] GetProjects(CommonSettings.ProjectScopeFilter filter)
	{
		ProjectContext[] result;
		if (filter == CommonSettings.ProjectScopeFilter.ActiveProject)
			result = new ProjectContext[] { GetActiveProject() };
		else if (filter == CommonSettings.ProjectScopeFilter.SelectedProject)
			result = new ProjectContext[] { GetSelectedProject() };
		else
			result = GetAllProjects();
		return result.WhereNotNullArray();
	}

	public void Dispose()
	{
		_Driver.PackageCommon.ProjectLoadMonitor.ProjectReferenceLoaded -= ProjectReferenceLoaded;
		_Driver.PackageCommon.ProjectLoadMonitor.StartProjectChanged -= StartProjectChanged;
		_Driver.PackageCommon.ProjectLoadMonitor.AfterProjectLoadCompleted -= AfterProjectLoadCompleted;
		_Driver.PackageCommon.ProjectLoadMonitor.AfterDeactivatedProject -= AfterDeactivatedProject;
		_Driver.PackageCommon.ProjectLoadMonitor.OpenSolutionCompleted -= OpenSolutionCompleted;
		_Driver.PackageCommon.ProjectLoadMonitor.SolutionCloseCompleted -= SolutionCloseCompleted;
		_Driver.StartupHierarchyChanged -= OnHierarchyReloaded;
		foreach (var p in _CachedProjects.Values)
			p?.Dispose();
		_CachedProjects.Clear();
	}

	public static readonly Guid ProjectTypeGuid = new Guid("8bc9ceb8-8b4a-11d0-8d11-00a0c91bc942");
	Dictionary<IVsHierarchy, SmartTerminalProjectContext> _CachedProjects = new Dictionary<IVsHierarchy, SmartTerminalProjectContext>();

	/// <summary>
	/// Starts true so the first ListUsableProjects call enumerates the solution.
	/// </summary>
	bool _CachedProjectsOutdated = true;

	void ProjectReferenceLoaded(ProjectReference obj) { MarkProjectListOutdated(); }

	void StartProjectChanged(EnvDTE.Project obj) { MarkProjectListOutdated(); }

	void AfterProjectLoadCompleted(IVsHierarchy obj, bool unloaded) { MarkProjectListOutdated(); }

	/// <summary>
	/// On the SmartTerminalProjectContext type, MarkDisabled is the hiding version, which saves any
	/// cached terminal state. Dispose then runs the base MarkDisabled, which detaches events and
	/// drops the build context. The entry stays in the map until the next list rebuild.
	/// </summary>
	void AfterDeactivatedProject(IVsHierarchy obj, bool unloaded)
	{
		if (obj != null)
		{
			var ctx = _CachedProjects.GetOrDefault(obj);
			ctx?.MarkDisabled();
			ctx?.Dispose();
		}
		MarkProjectListOutdated();
	}

	/// <summary>
	/// Opening or closing a solution only notifies listeners. The list itself is marked outdated by
	/// the load and deactivate events.
	/// </summary>
	void OpenSolutionCompleted() { ProjectsChanged?.Invoke(this, EventArgs.Empty); }

	void SolutionCloseCompleted() { ProjectsChanged?.Invoke(this, EventArgs.Empty); }

	/// <summary>
	/// Per-project cache of settings, build context and name, keyed by one hierarchy. ProjectObject
	/// is set only for VirtualProjectNode hierarchies, and the Android-specific paths depend on it.
	/// </summary>
	public abstract class ProjectContext
	{
		readonly SolutionProjectTracker _Dispatcher;
		public readonly IVsHierarchy Hierarchy;
		public readonly ProjectReference ProjectObject;

		VisualGDBProjectSettings2 _CachedSettings;
		DateTime _CachedSettingsSerializedTimeStamp;
		DateTime _CachedSettingsFetchTimeStamp;
		ProjectLoadConfiguration _CachedContext;
		DateTime _CachedEnvironmentVarsRefreshTimestamp;
		string _CachedProjectName;
		ProjectSettingsFileInfo _CachedSettingsFile;
		bool _IsDisabled;

		public abstract void SaveSettings(TerminalProjectSaveFlags flags);

		/// <summary>
		/// Starts true so the first settings access also resolves the settings file path.
		/// </summary>
		protected bool _needsReload = true;

		protected ProjectContext(SolutionProjectTracker dispatcher, IVsHierarchy hierarchy)
		{
			this._Dispatcher = dispatcher;
			Hierarchy = hierarchy;
			this.ProjectObject = (hierarchy as VirtualProjectNode)?.HostProject;
			// Backend refreshes of an Android project reset the caches via OnProjectReloaded.
			// MarkDisabled removes this subscription.
			if (ProjectObject is AndroidApplicationProject)
			{
				(ProjectObject as AndroidApplicationProject).BeforeBackendRefreshed += BackendRefreshed;
			}
		}

		protected virtual void OnProjectReloaded()
		{
			_needsReload = true;
		}

		public VisualGDBProjectSettings2 Settings => GetCachedSettings();

		/// <summary>
		/// Android projects bypass the cache and return the project's own settings object. For
		/// other projects, settings are fetched again on reload or when the last fetch is older
		/// than 3000.
		/// </summary>
		VisualGDBProjectSettings2 GetCachedSettings()
		{
			if (ProjectObject is AndroidApplicationProject)
				return (ProjectObject as AndroidApplicationProject).GetSettingsForGUI();

			if (_needsReload || Time.IsOlderThan(_CachedSettingsFetchTimeStamp, 3000))
			{
				_CachedSettings = FetchSettings();
				_needsReload = false;
			}
			return _CachedSettings;
		}

		/// <summary>
		/// Returns null when no settings could be loaded. A cached context is reused until
		/// FetchSettings or MarkDisabled drops it.
		/// </summary>
		public ProjectLoadConfiguration GetBuildContext(bool trackIDEChanges = false)
		{
			var settings = GetCachedSettings();
			if (settings == null)
				return null;

			IDELevelProjectInfoForPropertyEditing ipp = null;
			// With trackIDEChanges on an Android project, the cached context is dropped if the
			// configuration name override or explicit platform differs from the one it was built
			// with, or if environment variables were refreshed since it was built.
			if (ProjectObject is AndroidApplicationProject && trackIDEChanges)
			{
				ipp = (ProjectObject as AndroidApplicationProject).QueryIDEInfo(null);
				if (ipp != null)
				{
					var cached = _CachedContext?.GetIDEInfo();
					if (cached != null)
						if (ipp.ConfigurationNameOverride != cached.ConfigurationNameOverride || ipp.ExplicitPlatformName != cached.ExplicitPlatformName)
							_CachedContext = null;
				}

				if (_CachedEnvironmentVarsRefreshTimestamp != ExtensionHost.ServiceLocator.GetPackageHelper().EnvironmentVariables.GetRefreshTimestamp())
					_CachedContext = null;
			}
			if (_CachedContext == null)
			{
				// The project handle comes from the Android solution item if there is one,
				// otherwise from the hierarchy's DTE project. It is only used when no IDE info was
				// queried.
				IProjectHandle project = null;
				var solutionItem = ProjectObject?.GetSolutionItem();
				if (solutionItem != null)
					project = ProjectHandleFactory.Wrap(solutionItem);
				if (project == null && ErrorHandler.Succeeded(Hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out object obj)))
					if (obj is EnvDTE.Project dteProject)
						project = _Dispatcher._Driver.WrapProject(dteProject, true);

				_CachedEnvironmentVarsRefreshTimestamp = ExtensionHost.ServiceLocator.GetPackageHelper().EnvironmentVariables.GetRefreshTimestamp();
				_CachedContext = new ProjectLoadConfiguration(settings, null, ipp ?? LaunchOptionsFactory.GetIDEFlags(project, true), true, null, default(BuildMode), null);
			}
			else if (ipp != null)
			{
				Diagnostics2.Log.Info("Recomputing IDE-level info for a cached project context...");
				_CachedContext.UpdateIDEFlags(ipp);
			}
			return _CachedContext;
		}

		public string Name
		{
			get
			{
				// A name is stored once it is read successfully. If the property read fails, it is
				// retried on the next access.
				if (_CachedProjectName == null)
				{
					if (ErrorHandler.Succeeded(Hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_SaveName, out object obj)))
						_CachedProjectName = obj?.ToString();
				}
				return _CachedProjectName;
			}
		}

		public EnvDTE.Project VsProject
		{
			get
			{
				if (ErrorHandler.Succeeded(Hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out object obj)))
					if (obj is EnvDTE.Project project)
						return project;
				return null;
			}
		}

		public bool HasTerminalSettings
		{
			get
			{
				// Either a non-empty shortcut list or a non-empty ProjectExtension counts as
				// terminal settings. Missing settings count as none.
				if (Settings?.CustomShortcuts?.Shortcuts.IsNullOrEmpty() == false)
					return true;

				if (!string.IsNullOrEmpty(Settings?.ProjectExtension))
					return true;

				return false;
			}
		}

		public bool IsInScope(CommonSettings.ProjectScopeFilter which)
		{
			if (which == CommonSettings.ProjectScopeFilter.SelectedProject)
				return _Dispatcher._Driver.PackageCommon.CommandManager.SelectedHierarchy == Hierarchy;
			if (which == CommonSettings.ProjectScopeFilter.ActiveProject)
				return _Dispatcher._Driver.PackageCommon.CommandManager.ActiveProjectInfo.Hierarchy == Hierarchy;

			// Scope filters other than selected and active accept every context that has not been
			// disabled.
			return !IsDisabled;
		}

		private VisualGDBProjectSettings2 FetchSettings()
		{
			// The settings file path is re-resolved only on reload. Timed refreshes reuse the
			// stored path.
			if (_needsReload)
			{
				if (ErrorHandler.Succeeded(Hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out object obj)) && obj is EnvDTE.Project project)
					_CachedSettingsFile = ProjectDescriptor.ToSettingsFileInfo(ProjectFinder.GetProjectSettingsFile(project, false, null));
				else
					_CachedSettingsFile = default(ProjectSettingsFileInfo);
			}

			// Stamped before the checks below, so an unchanged file is re-checked at most once per
			// refresh interval.
			_CachedSettingsFetchTimeStamp = DateTime.Now;
			var pf = _CachedSettingsFile;

			// Settings files ending in .vkrnlrelease are not loaded for this context and produce
			// null settings.
			if (pf.SettingsFile?.EndsWith(".vkrnlrelease") ?? false)
				return null;

			// Same file and same last-write time: the existing settings object is returned
			// unchanged, so the build context built from it stays valid.
			if (pf.SettingsFile == _CachedSettings?.SavedFileName && FileTimes.GetLastWriteTime(pf.SettingsFile) == _CachedSettingsSerializedTimeStamp)
				return _CachedSettings;

			// The build context was built from the old settings, so it is discarded before new
			// settings are loaded.
			_CachedContext?.Dispose();
			_CachedContext = null;

			try
			{
				if (!pf.SettingsFileExists)
					return null;
				var result = SettingsLoader.LoadSettings(pf);
				_CachedSettingsSerializedTimeStamp = FileTimes.GetLastWriteTime(pf.SettingsFile);
				return result;
			}
			catch (Exception e)
			{
				Diagnostics2.Log.Error(e, "failed to load settings for project");
			}
			return null;
		}

		public bool IsDisabled
		{
			get => _IsDisabled;
			private set => _IsDisabled = value;
		}

		protected void MarkDisabled()
		{
			if (ProjectObject is AndroidApplicationProject)
				(ProjectObject as AndroidApplicationProject).BeforeBackendRefreshed -= BackendRefreshed;
			IsDisabled = true;
			_CachedContext?.Dispose();
			_CachedContext = null;
		}

		void BackendRefreshed(object sender, EventArgs e)
		{
			OnProjectReloaded();
		}
	}

	/// <summary>
	/// Adds smart terminal state to ProjectContext. LastKnownContext is built lazily from the build
	/// context and settings, and SaveSettings writes it back.
	/// </summary>
	private class SmartTerminalProjectContext : ProjectContext, IDisposable, ISmartTerminalProject
	{
		ProjectLevelSmartTerminalContext _CachedTerminalContext;

		public SmartTerminalProjectContext(SolutionProjectTracker dispatcher, IVsHierarchy hierarchy) : base(dispatcher, hierarchy)
		{
		}

		public void Dispose() { base.MarkDisabled(); }

		/// <summary>
		/// Saving first persists the current terminal state before the reload discards the cached
		/// terminal context.
		/// </summary>
		public void Reload()
		{
			SaveSettings(0);
			OnProjectReloaded();
		}

		protected override void OnProjectReloaded()
		{
			base.OnProjectReloaded();
			_CachedTerminalContext = null;
			TerminalProjectEvent?.Invoke(this, new SmartTerminalProjectEvent.ProjectReloaded());
		}

		public override string ToString()
		{
			return Name;
		}

		public DocumentPath BaseDirectory
		{
			get
			{
				// Falls back in order: the build context's project folder, the directory of the
				// DTE project file, the hierarchy's ProjectDir property, and finally a default
				// path. A null build context throws inside this try and falls through to the
				// fallbacks.
				try
				{
					var context = GetBuildContext(false);
					return DirectoryPaths.ToDocumentPath(context.ProjectFolder, context.GetUnifiedPackageLayout());

				}
				catch (Exception ex)
				{
					Diagnostics2.Log.Error(ex, "failed to compute base directory for " + this.Name);
				}
				var vsProject = VsProject;
				if (vsProject != null)
					return new DocumentPath(Path.GetDirectoryName(vsProject.FullName));
				if (ErrorHandler.Succeeded(Hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ProjectDir, out object dir)) && dir is string dirPath)
					return new DocumentPath(dirPath);
				return default(DocumentPath);
			}
		}

		public ProjectLevelSmartTerminalContext LastKnownContext
		{
			get
			{
				// Kept until OnProjectReloaded clears it, so edits made through this object
				// persist between calls.
				if (_CachedTerminalContext != null)
					return _CachedTerminalContext;

				var settings = Settings;

				if (settings == null)
					return null;

				var ctx = GetBuildContext(false);
				var list = new List<ProjectLevelSmartTerminalContext.IProjectLevelArtifact>();
				ctx.FillArtifactsWithInheritableParameters(list);

				return _CachedTerminalContext = new ProjectLevelSmartTerminalContext(list)
				{
					Settings = settings.SmartTerminalSettings,
					LocalPreferences = settings.Preferences.Terminal,
				};
			}
		}

		public event ChangeEventHandler<ISmartTerminalProject, SmartTerminalProjectEvent> TerminalProjectEvent;

		public void OpenEnvironmentSetEditor()
		{
			// Terminal state is saved without the Android file dialog before the settings file is
			// opened in the editor on its terminal page.
			SaveSettings(TerminalProjectSaveFlags.SkipFileDialog);
			var settings = Settings;
			if (settings == null)
				return;
			ExtensionHost.ServiceLocator.GetSettingsEditorHost().OpenSettingsFile(settings.SavedFileName, true, typeof(SmartTerminalSettingsPage.Stub));
		}

		public override void SaveSettings(TerminalProjectSaveFlags flags)
		{
			// Subscribers first fill LastKnownContext with their current state, which is then
			// copied into the settings. Android projects are marked modified and, unless
			// SkipFileDialog is set, added to the project. Other projects are written to disk and
			// may throw.
			RaiseFillContext();

			var settings = Settings;
			if (settings != null)
			{
				settings.Preferences.Terminal = LastKnownContext.LocalPreferences;
				settings.SmartTerminalSettings = LastKnownContext.Settings;

				if (ProjectObject is AndroidApplicationProject)
				{
					(ProjectObject as AndroidApplicationProject).MarkModified();
					if (0 == (flags & TerminalProjectSaveFlags.SkipFileDialog))
					{
						(ProjectObject as AndroidApplicationProject).AddExistingToProject();
					}
				}
				else
					settings.SaveOrThrow();
			}
		}

		public void RaiseFillContext()
		{
			var args = new SmartTerminalProjectEvent.FillContext(LastKnownContext);
			TerminalProjectEvent?.Invoke(this, args);
		}

		/// <summary>
		/// Hides the base method and only saves terminal state, and only when a terminal context
		/// was ever built. The base method runs through Dispose.
		/// </summary>
		public new void MarkDisabled()
		{
			if (this._CachedTerminalContext != null)
				SaveSettings(0);
		}

		public void MarkDirty()
		{
			if (ProjectObject is AndroidApplicationProject)
			{
				(ProjectObject as AndroidApplicationProject).MarkModified();
			}
		}
	}
}
