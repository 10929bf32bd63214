/*
 * Keeps one wrapper per supported C/C++ project in the open solution, keyed by project path, and
 * pairs each wrapper with an optional code sense session built from a CodeSenseProfile and the
 * project's source file list. Visual C++ projects are read through their hierarchy, active
 * configuration and hierarchy events. Other projects provide their own profile and file set and
 * raise change events. A background thread polls every wrapper once a second for configuration
 * changes. When a wrapper records a ReattachInfo, the registry closes the project and wraps it
 * again, carrying the old session's include paths and the new profile. Lookups such as
 * FindBackendForFile and GetActiveBackend pick a session under the lock on _EngineProjects.
 */
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using GalleRio;
using GalleRio.CppEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CppLanguageService;
using Microsoft.VisualStudio.Shell;
using System.Windows.Forms;
using MeldeTia.Tools;
using System.Threading;
using IMultiProjectInformationProvider = CppProjectEngine.Interfaces.IMultiProjectInformationProvider;
using IProjectSettingsAccessor = CppProjectEngine.Interfaces.IProjectSettingsAccessor;
using ICFLAGSDisplayer = CppProjectEngine.Interfaces.ICFLAGSDisplayer;
using CompilerFlagsForCodeSense = CppProjectEngine.Interfaces.CompilerFlagsForCodeSense;
using ExistingFileReattachingMode = CppProjectEngine.Interfaces.ExistingFileReattachingMode;
using CppProjectEngine.Settings;

/// <summary>
/// Tracks the C/C++ projects of the open solution and the code sense sessions created for them
/// </summary>
internal class CodeSenseProjectRegistry : IDisposable, IVsUpdateSolutionEvents ,IMultiProjectInformationProvider
{
	/// <summary>
	/// Represents a single C++ project for which open files are scanned to provide Intellisense functionality.
	/// </summary>
	abstract class ProjectWrapperBase : IDisposable
	{
		/// <summary>
		/// The hierarchy is kept so that the registry can close and rewrap this project when a
		/// reattach is needed.
		/// </summary>
		public readonly IVsHierarchy Hierarchy;
		CodeSenseProfile profile;
		public readonly string ProjectPath;
		public readonly ICodeSenseSession Backend;
		protected readonly CodeSenseProjectRegistry Owner;
		/// <summary>
		/// Set by ApplyProfile, or by a subclass, when the whole wrapper must be rebuilt. The
		/// background loop reads it through PendingReattach, and Clang wrappers stop refreshing
		/// while it is non-null.
		/// </summary>
		ReattachInfo _PendingAttachReason;
		/// <summary>
		/// Set by ReattachAll so that a wrapper already handed over for reattaching is skipped if
		/// it is listed again.
		/// </summary>
		public bool IsQueued;
		/// <summary>
		/// Treated as a flag: MarkForRefresh sets it to 1, and ShouldRecheckConfiguration
		/// atomically reads and clears it.
		/// </summary>
		int _PendingRefreshRequest;

		public abstract void OnFileRenamed(string oldName, string newName);
		public abstract void OnActiveConfigChanged();
		public abstract void RefreshConfiguration();
		internal abstract object GetIdeInfo();

		/// <summary>
		/// The map is keyed by full file path. The lock is needed because hierarchy and
		/// configuration events change it on other threads.
		/// </summary>
		public bool ContainsFile(string path) 
		{
			lock (Sources)
				return Sources.ContainsKey(path);
		}

		public CodeSenseProfile Profile
		{
			get => profile;protected set => profile = value;
		}

		/// <summary>
		/// Each pair maps a full file path to whether that file is included in the build for the
		/// current configuration.
		/// </summary>
		public IEnumerable<KeyValuePair<string, bool>> Files
		{
			get
			{
				return Sources;
			}
		}

		public ReattachInfo PendingReattach
		{
			get
			{
				return _PendingAttachReason;
			}
			protected set
			{
				_PendingAttachReason = value;
			}
		}

		/// <summary>
		/// Only the session is disposed here; subclasses also detach their event subscriptions.
		/// </summary>
		public virtual void Dispose()
		{
			Owner._Log.InfoFormat("Removing project wrapper for {0}", ProjectPath);
			Backend?.Dispose();
		}

		/// <summary>
		/// The constructor replaces this initial empty collection with the one the caller passes
		/// in. That is the same collection the caller also gave to the backend factory.
		/// </summary>
		protected readonly SourceFileCollection Sources = new SourceFileCollection(); 

		public ProjectWrapperBase(CodeSenseProjectRegistry intg, SourceFileCollection _Files, CodeSenseProfile prof, ICodeSenseSession backend, IVsHierarchy Observer, string ProjectName)
		{
			this.Owner = intg;
			this.Sources = _Files;
			this.Hierarchy = Observer;
			this.Profile = prof;
			this.Backend = backend;
			this.ProjectPath = ProjectName;
		}

		/// <summary>
		/// Returns true when the configuration must be rebuilt. This is either because a refresh
		/// was requested since the last call, or because a dependency file listed in the profile
		/// changed after the profile was built.
		/// </summary>
		protected bool ShouldRecheckConfiguration()
		{
			// Exchange consumes the request, so one MarkForRefresh causes exactly one recheck even
			// if events set the flag again on another thread.
			if (Interlocked.Exchange(ref _PendingRefreshRequest, 0) != 0)
			{
				Owner._Log.InfoFormat("Rechecking configuration for {0} due to a refresh request", ProjectPath);
				return true;
			}

			if (profile == null || profile.DependenciesRelativeToProject == null)
				return false; 

			// Dependency paths are relative to the project's folder. For example, "props\\a.props"
			// next to C:\\p\\x.vcxproj is checked as C:\\p\\props\\a.props, and it counts only if
			// its write time is later than profile.Timestamp.
			foreach (var s in profile.DependenciesRelativeToProject)
			{
				try
				{
					var path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(ProjectPath), s);
					if (File.Exists(path) && File.GetLastWriteTime(path) > profile.Timestamp)
					{
						Owner._Log.InfoFormat("Rechecking configuration for {0} due to changed {1}", ProjectPath, path);
						return true;
					}
				}
				catch
				{
				}
			}
			
			return false;
		}

		/// <summary>
		/// Compares a new profile with the current one. It returns true when anything changed and
		/// records a ReattachInfo when the session must be rebuilt. Smaller differences, such as
		/// per-file flag overrides, are pushed into the existing session.
		/// </summary>
		protected bool ApplyProfile(CodeSenseProfile x,SourceFileCollection collection=null)
		{
			// With no current profile or no session, any non-null profile means the project
			// becomes supported. That needs a fresh session, and ShouldReset pauses the service
			// after the rewrap.
			if (profile == null || Backend == null)
			{
				if (x == null)
					return false;
				Owner._Log.InfoFormat("{0} will now use the CppEngine", ProjectPath);
				_PendingAttachReason = new ReattachInfo(ReattachReason.StartedSupportingProject, x,collection){ShouldReset = true};
				return true;
			}
			if(x == null)
			{
				Owner._Log.InfoFormat("{0} will no longer use the CppEngine", ProjectPath);
				_PendingAttachReason = new ReattachInfo(ReattachReason.StoppedSupportingProject, null,null);
				return true;
			}

			bool bHasChanged = false;
			// A different configuration/platform returns at once without applying the profile,
			// because the reattach will build the session from x.
			if (x.ConfigurationAndPlatform != profile.ConfigurationAndPlatform)
			{
				_PendingAttachReason = new ReattachInfo(ReattachReason.ConfigurationChanged, x, collection);
				return true; //Most likely, full rescan is required anyway
			}


			// Later checks below overwrite _PendingAttachReason, so when several kinds of change
			// occur the reason from the last matching check is the one kept.
			if (!Equals(x.DefaultCFLAGS, profile.DefaultCFLAGS) || !Equals(x.DefaultCXXFLAGS, profile.DefaultCXXFLAGS))
			{
				Backend.ReplaceFlagChunk(x.DefaultCFLAGS, x.DefaultCXXFLAGS);
				bHasChanged = true;

				_PendingAttachReason = new ReattachInfo(ReattachReason.DefaultCFlagsUpdated, x, collection);
			}

			if (Backend.ApplySettings(x.Settings))
			{
				bHasChanged = true;
				_PendingAttachReason = new ReattachInfo(ReattachReason.ProjectSettingsUpdated, x, collection);
			}

			if (!ArrayExtensions.h1<string>(x.ExternalSourceSetFiles, profile.ExternalSourceSetFiles))
			{
				_PendingAttachReason = new ReattachInfo(ReattachReason.ExternalSourcesUpdated, x, collection);
				bHasChanged = true;
			}

			string path = System.IO.Path.GetDirectoryName(ProjectPath);
			// Keys are project-relative paths compared case-insensitively. Every override still
			// present in x is set to null below, so only the overrides that were removed keep a
			// non-null value.
			Dictionary<string, CompilerFlagsForCodeSense> oldOverrides = new Dictionary<string, CompilerFlagsForCodeSense>(StringComparer.InvariantCultureIgnoreCase);
			if (profile.PerFileConfigurations != null)
				foreach (var f in profile.PerFileConfigurations)
					oldOverrides[f.FilePathRelativeToProject] = f.CompilerArgumentsOverride;
			// Worked example: old {a.c: F1, b.c: F2} and new {a.c: F1, c.c: F3}. This sends c.c
			// with F3 because it is new, and b.c with null because it was removed. a.c is
			// unchanged and is not sent.
			List<KeyValuePair<string, CompilerFlagsForCodeSense>> overrides = new List<KeyValuePair<string, CompilerFlagsForCodeSense>>();
			if (x.PerFileConfigurations != null)
				foreach (var f in x.PerFileConfigurations)
				{
					CompilerFlagsForCodeSense oldConfig;
					if (!oldOverrides.TryGetValue(f.FilePathRelativeToProject, out oldConfig) || !Equals(oldConfig, f.CompilerArgumentsOverride))
					{
						string fullPath;
						// Remote paths are used as given. Local ones are made absolute against the
						// project folder so they match the keys the session uses.
						if (CodeSenseBackend.IsRemotePath(f.FilePathRelativeToProject))
							fullPath = f.FilePathRelativeToProject;
						else
							fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(path, f.FilePathRelativeToProject));

						overrides.Add(new KeyValuePair<string, CompilerFlagsForCodeSense>(fullPath, f.CompilerArgumentsOverride));
						bHasChanged = true;
					}

					oldOverrides[f.FilePathRelativeToProject] = null;
				}
			foreach (var v in oldOverrides)
				if (v.Value != null) //A per-file configuration removed
				{
					// A removed override is sent with null flags so the backend drops it. Its path
					// is resolved the same way as for added overrides.
					bHasChanged = true; 
					overrides.Add(new KeyValuePair<string, CompilerFlagsForCodeSense>(
						CodeSenseBackend.IsRemotePath(v.Key) ? v.Key : System.IO.Path.GetFullPath(System.IO.Path.Combine(path, v.Key)), null));
				}
			// When a reattach is pending, the overrides are not sent, because the rebuilt session
			// gets the whole new profile anyway.
			if (overrides.Count > 0 && _PendingAttachReason == null)
				BackgroundTaskQueue.b3.b(() => { Backend.SetProjectFlags(overrides); });

			// The new profile replaces the old one even when a reattach is pending. Later
			// comparisons are therefore made against x.
			profile = x;
			return bHasChanged;
		}

		/// <summary>
		/// Only records the request; the background loop acts on it on its next pass through
		/// RefreshConfiguration.
		/// </summary>
		public void MarkForRefresh()
		{
			_PendingRefreshRequest = 1;
		}
	}

	/// <summary>
	/// A Visual C++ project observed through its hierarchy events
	/// </summary>
	class VcProjectWrapper : ProjectWrapperBase, IVsHierarchyEvents
	{
		/// <summary>
		/// Captured when the wrapper is created; OnActiveConfigChanged compares the current active
		/// configuration with this name.
		/// </summary>
		readonly string ConfigurationName;
		uint _HierarchyEventCookie;
		readonly IVsHierarchy _Hierarchy;
		private readonly VcProjectResolver _ProjectInfo;

		/// <summary>
		/// Subscribes to hierarchy events for file add, remove and build-exclusion changes. When
		/// the profile asks for it, it also subscribes to property changes of the enabled
		/// configuration, which mark the wrapper for refresh.
		/// </summary>
		public VcProjectWrapper(CodeSenseProjectRegistry intg, IVsHierarchy Observer, VcProjectResolver ProjectInfo, IVCConfiguration enabledConfig, ICodeSenseSession b, SourceFileCollection c, CodeSenseProfile profile) : base(intg, c, profile, b, Observer, ProjectInfo.FullName)
		{
			ConfigurationName = enabledConfig.NameIncludingPlatform;
			_ProjectInfo = ProjectInfo;
			Observer.AdviseHierarchyEvents(this, out _HierarchyEventCookie);
			_Hierarchy = Observer;
			if (Profile?.AttachToMSBuildProperties == true)
				if (enabledConfig != null)
					enabledConfig.TryRegisterPropertyChangeHandler(OnConfigurationsPropertyChanged);
		}

		public override void Dispose()
		{
			base.Dispose();
			// A cookie of zero means there is no subscription, and resetting it makes a second
			// Dispose call harmless.
			if (_HierarchyEventCookie != 0)
			{
				_Hierarchy.UnadviseHierarchyEvents(_HierarchyEventCookie);
				_HierarchyEventCookie = 0; 
			}
		}

		internal override object GetIdeInfo()
		{
			return null;
		}

		/// <summary>
		/// Only files with a compile extension are tracked. A rename can therefore remove without
		/// adding, for example a.cpp renamed to a.txt, or add without removing, as in the reverse
		/// rename.
		/// </summary>
		public override void OnFileRenamed(string oldName, string newName)
		{
			bool bOldCB = Owner.cpp.IsCompileExtension(System.IO.Path.GetExtension(oldName));
			bool bNewCB = Owner.cpp.IsCompileExtension(System.IO.Path.GetExtension(newName));

			if(bOldCB)
				RemoveFile(oldName);

			if(bNewCB)
				AddFile(newName);

			Backend?.SetFileProperty(oldName, newName);
		}

		/// <summary>
		/// A duplicate add logs a warning and returns before the session is told. A new file is
		/// stored as included in the build.
		/// </summary>
		void AddFile(string f)
		{
			lock (Sources)
			{
				if (Sources.ContainsKey(f))
				{
					Owner._Log.Warn("{0} already belongs to {1}", f, ProjectPath);
					return;
				}

				Owner._Log.InfoFormat("{0} added to {1}", f, ProjectPath);
				Sources[f] = true;
			}

			Backend?.SetIncludeFlag(f, true);
			Owner.QueueWrapperReconciliation();
		}

		/// <summary>
		/// An unknown file logs a warning and returns without telling the session or raising
		/// ProjectsChanged.
		/// </summary>
		void RemoveFile(string f)
		{
			lock (Sources)
				if (!Sources.Remove(f))
				{
					Owner._Log.Warn("removed {0} does not belong to {1}", f, ProjectPath);
					return;
				}
				else
					Owner._Log.InfoFormat("{0} removed from to {1}", f, ProjectPath);
			Backend?.RemoveFile(f);
			Owner.QueueWrapperReconciliation();
		}

		public int OnInvalidateIcon(IntPtr hicon) => VSConstants.S_OK;

		/// <summary>
		/// An item invalidation is taken as a possible change of active configuration and checked
		/// as such.
		/// </summary>
		public int OnInvalidateItems(uint itemidParent)
		{
			OnActiveConfigChanged();
			return VSConstants.S_OK;
		}

		/// <summary>
		/// If the canonical name of the active configuration differs from the one this wrapper was
		/// built for, the whole project is reattached so that a new wrapper is built for the new
		/// configuration. A failed query or an empty name leaves things as they are.
		/// </summary>
		public override void OnActiveConfigChanged()
		{
			IVsProjectCfg[] curConfig = new IVsProjectCfg[1];
			string cfgName;
			if (ErrorHandler.Succeeded(Owner._SolutionBuildManager.FindActiveProjectCfg(IntPtr.Zero, IntPtr.Zero, _Hierarchy, curConfig)) &&
				curConfig[0] != null && ErrorHandler.Succeeded(curConfig[0].get_CanonicalName(out cfgName)) && !string.IsNullOrEmpty(cfgName) && cfgName != ConfigurationName)
			{
				Owner._Log.InfoFormat("{0} configuration changed from {1} to {2}", ProjectPath, ConfigurationName, cfgName);
				Owner.ReattachWrapper(this);
			}
		}

		/// <summary>
		/// Gets the name of the item in a given hierarchical observed project
		/// </summary>
		/// <param name="itemid">The item identifier.</param>
		/// <returns>The file path, or <c>null</c> if the item is not a physical file.</returns>
		string GetObserverItemName(uint itemid)
		{
			// If GetGuidProperty throws, hr stays 0 and the GUID stays empty. The type check below
			// then fails and null is returned.
			Guid actualTypeGuid = Guid.Empty;;

			int hr = 0;
			try
			{
				hr = _Hierarchy.GetGuidProperty(itemid, (int)__VSHPROPID.VSHPROPID_TypeGuid, out actualTypeGuid);
			}
			catch (System.Runtime.InteropServices.COMException) { }

			if (ErrorHandler.Failed(hr) || VSConstants.GUID_ItemType_PhysicalFile != actualTypeGuid)
				return null;

			string path;
			hr = _Hierarchy.GetCanonicalName(itemid, out path);
			if (!ErrorHandler.Failed(hr))
				return path;

			return null;
		}

		public int OnItemAdded(uint itemidParent, uint itemidSiblingPrev, uint itemidAdded)
		{
			string addedFile = GetObserverItemName(itemidAdded);
			if (addedFile == null)
				return VSConstants.S_OK;
			if (!Owner.cpp.IsCompileExtension(Path.GetExtension(addedFile)))
				return VSConstants.S_OK;

			AddFile(addedFile);
			return VSConstants.S_OK;
		}

		public int OnItemDeleted(uint itemid)
		{
			string path = GetObserverItemName(itemid);
			if (path == null)
				return VSConstants.S_OK;
			if (!Owner.cpp.IsCompileExtension(Path.GetExtension(path)))
				return VSConstants.S_OK;

			RemoveFile(path);
			return VSConstants.S_OK;
		}

		public int OnItemsAppended(uint itemidParent)
		{
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Build exclusion is checked when the overlay icon index changes; other property changes
		/// are ignored.
		/// </summary>
		public int OnPropertyChanged(uint itemid, int propid, uint flags)
		{
			if (propid == (int)__VSHPROPID.VSHPROPID_OverlayIconIndex)
			{
				string path = GetObserverItemName(itemid);
				if (path != null && Owner.cpp.IsCompileExtension(Path.GetExtension(path)))
				{
					// A file that the project model cannot find is treated as excluded from build.
					bool notBeingBuilt = _ProjectInfo.GetVcProject().TryGetFileByName(path)?.IsExcludedFromBuild(ConfigurationName) ?? true;

					lock (Sources)
					{
						bool oldValue;
						// An unknown file is still added with the new state after the warning. A
						// known file whose state did not change returns early without logging or
						// raising ProjectsChanged.
						if (!Sources.TryGetValue(path, out oldValue))
							Owner._Log.Warn("OnPropertyChanged(): {0} does not belong to {1}", path, ProjectPath);
						else if (oldValue == !notBeingBuilt)
							return VSConstants.S_OK;
						Sources[path] = !notBeingBuilt;
						Backend?.SetDefineFlag(path, !notBeingBuilt);
					}
					Owner._Log.InfoFormat("{0} is now {1} in {2}", path, notBeingBuilt ? "excluded from build" : "included in build", ProjectPath);
					Owner.QueueWrapperReconciliation();
				}
			}
			return VSConstants.S_OK;
		}

		/// <summary>
		/// The result of ApplyProfile is not used here. Any ReattachInfo it records is picked up by
		/// the background loop right after this call.
		/// </summary>
		public override void RefreshConfiguration()
		{
			if (!ShouldRecheckConfiguration())
				return;
			var newProfile = Owner.externalIntegration.BuildProfileForSupportedCppProject(Project, ConfigurationName, Owner.cpp);

			ApplyProfile(newProfile);
		}

		public EnvDTE.Project Project
		{
			get
			{
				return _ProjectInfo.GetProject();
			}
		}

		/// <summary>
		/// Only marks the wrapper; the change is handled by the next background pass, not on the
		/// thread that raised the event.
		/// </summary>
		private void OnConfigurationsPropertyChanged(object sender, EventArgs e)
		{
			MarkForRefresh();
		}
	}

	/// <summary>
	/// A project that provides its own Clang IntelliSense configuration.
	/// </summary>
	class ClangProjectWrapper : ProjectWrapperBase
	{
		public readonly IClangCodeSenseCompatibleProject ClangProject;
		/// <summary>
		/// Subscribes to the project's configuration events; Dispose removes this handler before
		/// disposing the project.
		/// </summary>
		public ClangProjectWrapper(CodeSenseProjectRegistry intg, IVsHierarchy Observer, IClangCodeSenseCompatibleProject Impl,string Path, ICodeSenseSession Backend, SourceFileCollection c, CodeSenseProfile profile) : base(intg, c, profile, Backend, Observer, Path)
		{
			this.ClangProject = Impl;
			Impl.IntelliSenseConfigurationChanged += Impl_IntelliSenseConfigurationChanged;
		}

        internal override object GetIdeInfo()
        {
            return ClangProject.TryCollectIDELevelInfo();
        }

        /// <summary>
        /// Updates the file set from the event's full file map, then applies the new profile. If
        /// more than 10 files were added and removed together, the wrapper is reattached instead.
        /// For example, 7 added and 4 removed gives 11, which is more than 10.
        /// </summary>
        private void Impl_IntelliSenseConfigurationChanged(object sender, ConfigurationInvalidatedProjectArgs e)
        {
			bool bForceReattach = false;
			if (e.Profile != null)
            {
				if(e.AllFiles != null)
                {
					string[] addedFiles, removedFiles;
					lock (Sources)
					{
						// Set differences are taken under the lock and compared
						// case-insensitively. The changes are applied outside it, one file at a
						// time.
						addedFiles = e.AllFiles.Keys.Except(Sources.Keys, StringComparer.InvariantCultureIgnoreCase).ToArray();
						removedFiles = Sources.Keys.Except(e.AllFiles.Keys, StringComparer.InvariantCultureIgnoreCase).ToArray();
					}
					if (addedFiles.Length + removedFiles.Length > 10)
					{
						// ShouldReset is false only in KeepWithoutReparsing mode, so in that mode
						// previously opened files are not reset after the rewrap.
						PendingReattach = new ReattachInfo(ReattachReason.TooManyFilesChanged, e.Profile, e.AllFiles){ShouldReset = e.ActionForPreviouslyOpenedFiles != ExistingFileReattachingMode.KeepWithoutReparsing};
					}
					else
					{
						foreach (var path in removedFiles)
						{
							lock (Sources)
								Sources.Remove(path);
							Backend?.RemoveFile(path);
						}

						foreach (var path in addedFiles)
						{
							lock (Sources)
								Sources[path] = e.AllFiles[path];
							Backend?.SetIncludeFlag(path, true);
						}


						// ReparseAlways forces a reattach of open files every time.
						// ReparseOnFileSetChanged does so only when at least one file was added or
						// removed.
						if (e.ActionForPreviouslyOpenedFiles == ExistingFileReattachingMode.ReparseAlways || ((removedFiles.Length + addedFiles.Length) > 0 && e.ActionForPreviouslyOpenedFiles == ExistingFileReattachingMode.ReparseOnFileSetChanged))
							bForceReattach = true;

						if (bForceReattach || e.ReparseOpenFiles) //We need to reload the source file configurations if we changed the source file list or at least one compiler command line
							BackgroundTaskQueue.q1(() =>
							{
								if (bForceReattach)
									Owner.cpp.SetPaused(true);
								if (e.ReparseOpenFiles)
									Backend.Refresh();
							});
					}
				}

				// The profile is not applied while a full reattach is pending, since the rebuilt
				// wrapper starts from e.Profile.
				if(PendingReattach == null)
					ApplyProfile(e.Profile);
			}

		}

		public override void OnActiveConfigChanged()
		{
		}

		public override void Dispose()
		{
			ClangProject.IntelliSenseConfigurationChanged -= Impl_IntelliSenseConfigurationChanged;
			ClangProject.Dispose();
			base.Dispose();
		}

        public override void OnFileRenamed(string oldName, string newName)
		{
		}

		/// <summary>
		/// The refresh request is consumed only when no reattach is pending. The recheck result
		/// tells the project whether it must rebuild its configuration even without its own
		/// detected changes.
		/// </summary>
		public override void RefreshConfiguration()
		{
			if (PendingReattach == null)
				ClangProject.CheckForChanges(ShouldRecheckConfiguration());
		}
	}

	readonly IProjectArgumentExtractor externalIntegration;
	readonly DTE app;
	readonly IVcProjectLocator _ProjectLocator;
	readonly ICodeSenseFactory _BackendFactory;
	readonly ContextLogger.ILogContext _Log;
	readonly ClangIntelliSenseService cpp;
	readonly IVsSolution solution;
	readonly IVsSolutionBuildManager _SolutionBuildManager;
	readonly EnvDTE.ProjectItemsEvents projFileEvents;
	/// <summary>
	/// When false, AddExistingProjects and OnActiveProjectCfgChange do nothing.
	/// </summary>
	readonly bool m_NeedObserverInterop;
	/// <summary>
	/// Setting this event ends the background polling loop.
	/// </summary>
	readonly ManualResetEvent _WakeupEvent;
	readonly System.Threading.Thread _ProjectConfigurationChangeThread;
	public const string SettingsFolderName = ".visualgdb";
	uint _SolutionBuildManagerNotificationTableCookie;
	/// <summary>
	/// Keyed by the project file path, the same string used by GetProjectPaths, GetBackendByPath
	/// and the per-project queries. Every access locks this dictionary.
	/// </summary>
	readonly Dictionary<string, ProjectWrapperBase> _EngineProjects;
	/// <summary>
	/// Path of the project whose session was last returned; GetActiveBackend falls back to it when
	/// more than one project is open.
	/// </summary>
	string _MostRecentFile;
	/// <summary>
	/// Hierarchies whose active configuration could not be found yet; UpdateAllPendingProjects
	/// retries them.
	/// </summary>
	Dictionary<IVsHierarchy, bool> _PendingProjects;
	/// <summary>
	/// Set by SetPreferredProjectPath; FindBackendForFile uses it only when no project contains the
	/// file.
	/// </summary>
	string _LastProjectName;

	static readonly Guid VcProjectTypeGuid = new Guid("8bc9ceb8-8b4a-11d0-8d11-00a0c91bc942");

	/// <summary>
	/// Wraps every Visual C++ project already loaded in the solution. Hierarchies are fetched one
	/// at a time until the enumerator fails, returns none, or returns null.
	/// </summary>
	public void AddExistingProjects()
	{
		if (!m_NeedObserverInterop)
			return;

		IVsSolution svxSolution = (IVsSolution)new ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)app).GetService(typeof(SVsSolution));

		IEnumHierarchies hierarchies;
		Guid buildProjects = VcProjectTypeGuid;
		if (ErrorHandler.Succeeded(svxSolution.GetProjectEnum((uint)__VSENUMPROJFLAGS.EPF_LOADEDINSOLUTION, ref buildProjects, out hierarchies)))
			if (hierarchies != null)
			{
				IVsHierarchy[] buf = new IVsHierarchy[1];
				uint fetched;
				while (ErrorHandler.Succeeded(hierarchies.Next(1, buf, out fetched)) && fetched == 1 && buf[0] != null)
					OnBeforeObserverProjectOpen(buf[0], false);
			}
	}

    /// <summary>
    /// Runs on its own thread. WaitOne returns false after each one-second timeout, and the loop
    /// body runs then. It returns true once _WakeupEvent is set, which ends the loop.
    /// </summary>
    void ProjectConfigurationChangeThreadMain()
	{
		while(!_WakeupEvent.WaitOne(1000, false))
		{
			try
			{
				List<ProjectWrapperBase> NeedsConfigurationRefresh;
				lock (_EngineProjects)
					NeedsConfigurationRefresh = _EngineProjects.Values.ToList();

				foreach (var v in NeedsConfigurationRefresh)
					v.RefreshConfiguration();

				// PendingWrapper reads PendingReattach once, after the refresh, so only wrappers
				// that now have a reason are reattached.
				var NeedUpdate = NeedsConfigurationRefresh.Select(p => new PendingWrapper(p)).Where(h => h.Info != null).ToList();
				if (NeedUpdate.Count > 0)
					QueueWrapperReconciliation(NeedUpdate);
			}
			catch (Exception ex)
			{
				_Log.ReportException(ex, "while trying to update compiler flags for a project");
			}
		}
	}


	/// <summary>
	/// Only physical files are handled. The item's Kind is compared with the physical-file GUID
	/// after removing braces, ignoring case.
	/// </summary>
	void projFileEvents_ItemRenamed(ProjectItem ProjectItem, string OldName)
	{
		try
		{
			var k = Microsoft.VisualStudio.VSConstants.GUID_ItemType_PhysicalFile;
			string sk = k.ToString();
			if (StringComparer.InvariantCultureIgnoreCase.Compare(ProjectItem.Kind.Trim('{', '}'), sk) != 0)
				return;

			ProjectWrapperBase active;
			lock (_EngineProjects)
				_EngineProjects.TryGetValue(ProjectItem.ContainingProject.FullName, out active);

			if (active != null)
			{
				string newName = ProjectItem.get_FileNames(0);
				// The old full path is rebuilt from the new file's folder. For example, a new name
				// of C:\\p\\src\\b.cpp and an OldName of a.cpp give C:\\p\\src\\a.cpp.
				active.OnFileRenamed(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(newName), OldName), newName);
			}
			QueueWrapperReconciliation();
		}
		catch (Exception ex)
		{
			_Log.ReportException(ex, "while handling ItemRenamed event");
		}
	}


    enum ReattachReason
    {
        TooManyFilesChanged,
        StartedSupportingProject,
        StoppedSupportingProject,
        ConfigurationChanged,
        DefaultCFlagsUpdated,
        ProjectSettingsUpdated,
        ExternalSourcesUpdated,
    }

	/// <summary>
	/// Carries why a project is reattached and, when known, the profile and file set to use for the
	/// new wrapper. Only the non-Visual-C++ path in UpdateHierarchyIfSupported uses them.
	/// ShouldReset pauses the language service after the rewrap.
	/// </summary>
	class ReattachInfo
	{
		public readonly ReattachReason Reason;
		public CodeSenseProfile Profile;
		public SourceFileCollection Files;
		public bool ShouldReset;
        public ReattachInfo(ReattachReason reason, CodeSenseProfile profile = null, SourceFileCollection files = null)
        {
            Reason = reason;
			this.Profile = profile;
			this.Files = files;
        }
    }

    /// <summary>
    /// Builds a wrapper for a .vcproj or .vcxproj project. It returns null if the project is not
    /// one of these, or if the active configuration cannot be found or has no match. It returns a
    /// wrapper without a session if no profile could be built or session creation fails.
    /// </summary>
    ProjectWrapperBase OnBeforeObserverHierarchyOpen(IVsHierarchy Observer, string path)
    {
        string extension = Path.GetExtension(path).ToLower();
        if (extension != ".vcproj" && extension != ".vcxproj")
            return null;

        IVsProjectCfg[] rgCfg = new IVsProjectCfg[1];
        // Without an active configuration, the hierarchy is remembered in _PendingProjects so that
        // it can be wrapped later.
        if (ErrorHandler.Failed(_SolutionBuildManager.FindActiveProjectCfg(IntPtr.Zero, IntPtr.Zero, Observer, rgCfg)) || rgCfg[0] == null)
        {
            lock (_PendingProjects)
                _PendingProjects[Observer] = true;
            return null;
        }

        string ConfigName;
        if (ErrorHandler.Failed(rgCfg[0].get_CanonicalName(out ConfigName)) || string.IsNullOrEmpty(ConfigName))
            return null;

        object objProject = null;
        Observer.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out objProject);
        var todo = objProject as Project;
        if (todo == null)
            throw new Exception("Automation object for " + path + " is of an unexpected type");

        IVCProject project = _ProjectLocator.FindVcProject(app.Solution, todo);
        IVCConfiguration enabledConfig = project.Configurations.FirstOrDefault(l => l.NameIncludingPlatform == ConfigName);
        if (enabledConfig == null)
            return null;

        SourceFileCollection files = new SourceFileCollection();

        // Every file with a known extension is tracked. It is marked as built only if it is not
        // excluded for this configuration and has a compile extension, so a tracked header is
        // stored as false.
        foreach (IProjectFile f in project.AllFileObjects)
        {
            string opath = f.FullPath;
            string fileExtension = Path.GetExtension(opath);
            if (cpp.IsKnownExtension(fileExtension))
                files[opath] = !f.IsExcludedFromBuild(ConfigName) && cpp.IsCompileExtension(fileExtension); 
        }

        _Log.InfoFormat("{0}: found {1} source files", path, files.Count);
        var VCProjectImpl = new VcProjectResolver(_ProjectLocator, solution, todo);
        CodeSenseProfile profile = externalIntegration.BuildProfileForSupportedCppProject(todo, enabledConfig.NameIncludingPlatform, cpp);
        if (profile != null)
            try
            {
				// Both macros are expanded in one call with '|' between them, then split apart. An
				// exact directory takes precedence, then a shared parent folder. If both are
				// empty, a folder under the solution directory is used.
				string[] paths = (enabledConfig.ExpandMacros("$(DravidorCodeDBDirectoryBase)|$(DravidorCodeDBDirectory)") ?? "").Split('|');
				string sharedParent = paths.TryGet(0);
				string exactPath = paths.TryGet(1);

				string fullPath;
				if(!string.IsNullOrEmpty(exactPath))
				{
					if (!System.IO.Path.IsPathRooted(exactPath))
						exactPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(Path.GetDirectoryName(path), exactPath));
					fullPath = exactPath;
				}
				else if(string.IsNullOrEmpty(sharedParent))
					fullPath = $"{Path.GetDirectoryName(app.Solution.FullName).TrimEnd('\\')}\\{SettingsFolderName}\\{cpp.Settings.Indexing.Other.CodeDBFolderName}\\{project.Name}-{enabledConfig.NameIncludingPlatform.Replace('|', '-')}";
				else
				{
					if (!System.IO.Path.IsPathRooted(sharedParent))
						sharedParent = System.IO.Path.GetFullPath(System.IO.Path.Combine(Path.GetDirectoryName(path), sharedParent));
					fullPath = $"{sharedParent.TrimEnd('\\')}\\{cpp.Settings.Indexing.Other.CodeDBFolderName}\\{project.Name}";
				}
				// If the factory returns null or throws, execution falls through to the wrapper
				// without a session below.
				var backend = _BackendFactory.Create(fullPath, path, files, profile, null, null);
				if (backend != null)
					return new VcProjectWrapper(this, Observer, VCProjectImpl, enabledConfig, backend, files, profile);

			} catch(Exception ex)
            {
				_Log.ReportException(ex, "while trying to create a project back-end for " + path);
            }
        else
			_Log.Info2("Clang IntelliSense not enabled for " + path);
		return new VcProjectWrapper(this, Observer, VCProjectImpl, enabledConfig, null, files, null);
    }

    /// <summary>
    /// Replaces any existing wrapper for the hierarchy with a new one. It returns true if the
    /// project is supported and now registered. It returns false otherwise or on any exception, in
    /// which case the old wrapper is already removed and disposed.
    /// </summary>
    private bool UpdateHierarchyIfSupported(IVsHierarchy Observer, List<string> lastBufferedChanges = null, ReattachInfo reparseReason = null)
    {
        try
        {
            Guid guid;
            Observer.GetGuidProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_TypeGuid, out guid);
            if (guid != VcProjectTypeGuid
                && !(Observer is IClangCodeSenseCompatibleProjectHost))
                return false;

            ProjectWrapperBase TmpProj = null;
            string path;
            ErrorHandler.ThrowOnFailure((Observer as IVsProject).GetMkDocument(VSConstants.VSITEMID_ROOT, out path));
            ProjectWrapperBase old = null;
            lock (_EngineProjects)
            {
                _EngineProjects.TryGetValue(path, out old);
                // The old wrapper is removed and disposed before the new one is built, so a path
                // is never mapped to two live sessions at once.
                _EngineProjects.Remove(path);
            }
            if (old != null)
                old.Dispose();

            string extra = "";
            if (reparseReason != null)
                extra = string.Format(" (reattach reason: {0})", reparseReason.Reason);

            using (_Log.TimeOperation($"Wrapping {path}{extra}"))
            {
                if (guid == VcProjectTypeGuid)
                    TmpProj = OnBeforeObserverHierarchyOpen(Observer, path);
                else
                {
                    var host = Observer as IClangCodeSenseCompatibleProjectHost;
                    if (host != null)
                    {
                        var proj = host.Project;
                        if (proj != null)
                        {
                            proj.Initialize(cpp.GetCFLAGSFilters(), cpp.SourceExtensionFlags);
                            // On a reattach, the profile and file set carried in the reason are
                            // used instead of asking the project again.
                            var profile = reparseReason?.Profile ?? proj.BuildInitialCodeSenseProfile();
                            var collection = reparseReason?.Files ?? proj.GetAllSourceFiles();
                            ICodeSenseSession backend = null;
                            if (profile != null)
                            {
                                string solutionPath = app.Solution.FullName;
                                // An empty solution name, as seen for an unsaved solution, falls
                                // back to the project path when choosing the code database
                                // location.
                                if (solutionPath == "")
                                    solutionPath = path;

                                var factPath = proj.GetCodeDatabaseDirectory(System.IO.Path.GetDirectoryName(solutionPath), cpp.Settings.Indexing.Other.CodeDBFolderName);
                                backend = _BackendFactory.Create(factPath, path, collection, profile, proj.RemoteFSAccessor as IToolchainProvider2, proj);
                            }
                            var VCProj = new ClangProjectWrapper(this, Observer, proj, path, backend, collection ,profile);

                            TmpProj = VCProj;
                        }
                    }
                }
            }
            if (TmpProj == null)
                return false;


            lock (_EngineProjects)
                _EngineProjects[path] = TmpProj;
            // The list handed over by ReattachProjectWithReason is the old session's include path
            // list, which is given to the new session.
            TmpProj.Backend?.AddFiles(lastBufferedChanges);

            if(reparseReason!=null)
                if (reparseReason.ShouldReset)
					cpp.SetPaused(true);
            return true;

        }
        catch (Exception ex)
        {
            _Log.ReportException(ex, "while trying to extract project compiler arguments");
            return false;
        }
        finally
        {
            // Runs on every exit path, including failures, so progress always reflects the current
            // number of supported projects.
            OnHierarchyModified();
        }
    }

    /// <summary>
    /// Returns the session of the project containing the file. With one match, that project wins.
    /// With several, a project with a session is weighed against one without, according to
    /// MultipleMatchMode. With none, the preferred project from SetPreferredProjectPath is used.
    /// When outAllProfiles is given, it receives every match, including those whose session is
    /// null.
    /// </summary>
    public ICodeSenseSession FindBackendForFile(string file, List<KeyValuePair<string, ICodeSenseSession>> outAllProfiles = null)
	{
		lock (_EngineProjects)
		{
			var candidates = new List<ProjectWrapperBase>();
			foreach (var kv in _EngineProjects)
				if (kv.Value.ContainsFile(file))
				{
					candidates.Add(kv.Value);
					outAllProfiles?.Add(new KeyValuePair<string, ICodeSenseSession>(kv.Key, kv.Value.Backend));
				}


			if (candidates.Count == 1)
			{
				_MostRecentFile = candidates[0].ProjectPath;
				return candidates[0].Backend;
			}

			if (candidates.Count > 0)
			{
				// If several candidates have a session, the last one enumerated is kept; the same
				// holds for candidates without one.
				ProjectWrapperBase vcProject = null, genericProject = null;
				foreach (var v in candidates)
				{
					if (v.Backend != null)
						vcProject = v;
					else
						genericProject = v;
				}

				ProjectWrapperBase deviceFamilyProject = null;

				if (vcProject != null && genericProject != null)
				{
					// The default MultipleMatchMode prefers the project with a session; any other
					// mode prefers the one without.
					if (cpp.Settings.Other.MultipleMatchMode == default(CppLanguageServiceSettings.MultipleMatchMode))
						deviceFamilyProject = vcProject;
					else
						deviceFamilyProject = genericProject;
				}
				else
					deviceFamilyProject = vcProject ?? genericProject;
				_MostRecentFile = deviceFamilyProject.ProjectPath;
				return deviceFamilyProject.Backend;

			}


			ProjectWrapperBase resolvedByFile;
			// This fallback does not update _MostRecentFile.
			if (_LastProjectName != null && _EngineProjects.TryGetValue(_LastProjectName, out resolvedByFile))
				return resolvedByFile.Backend;

			return null;
		}
	}


	public event EventHandler SolutionClosed;

    /// <summary>
    /// Wrappers are released before pending hierarchies are dropped and SolutionClosed is raised,
    /// so listeners see an empty registry.
    /// </summary>
    void OnSolutionClosed()
    {
        ReleaseAllProjects();

        lock (_PendingProjects)
        {
            if (_PendingProjects.Count > 0)
                _Log.Warn("Found {0} pending projects while closing solution", _PendingProjects.Count);
            _PendingProjects.Clear();
        }

		SolutionClosed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The dictionary is copied and cleared under the lock, and the wrappers are disposed outside
    /// it.
    /// </summary>
    void ReleaseAllProjects()
    {
        List<ProjectWrapperBase> oldValues;
        lock (_EngineProjects)
        {
            oldValues = _EngineProjects.Values.ToList();
            _EngineProjects.Clear();
        }
        foreach (var o in oldValues)
            o.Dispose();

        QueueWrapperReconciliation();
    }

	#region Project Open and Close Events

	void OnBeforeObserverProjectOpen(IVsHierarchy Observer, bool bWillBeActive)
    {
        UpdateHierarchyIfSupported(Observer);
        QueueWrapperReconciliation();
    }

    private void UpdateAllPendingProjects()
    {
        List<IVsHierarchy> hierarchies = new List<IVsHierarchy>();
        lock (_PendingProjects)
        {
            hierarchies.AddRange(_PendingProjects.Keys);
            _PendingProjects.Clear();
        }
        if (hierarchies.Count > 0)
            foreach (var h in hierarchies)
                OnBeforeObserverProjectOpen(h, false);
    }

    void OnBeforeObserverProjectClose(IVsHierarchy Observer, bool bClosed)
    {
        OnProjectClosing(Observer, null);
    }

    /// <summary>
    /// Removes and disposes the wrapper for the hierarchy and returns its session's include paths,
    /// which may be null. When the old session is no longer valid and a reason is given,
    /// ShouldReset is set so the rewrap pauses the service.
    /// </summary>
    List<string> OnProjectClosing(IVsHierarchy Observer, ReattachInfo h)
    {
        lock (_PendingProjects)
        {
            if (_PendingProjects.Remove(Observer))
            {
                _Log.Warn("A project closed while still pending active configuration determination");
            }
        }

        List<string> actualList = null;
        Guid guid;
        Observer.GetGuidProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_TypeGuid, out guid);
        string path = null;

        // The project path is taken from the automation object for Visual C++ projects, and from
        // GetMkDocument for projects that provide their own configuration. This matches the key
        // that UpdateHierarchyIfSupported stores.
        if (guid == VcProjectTypeGuid)
        {
            object pVal = null;
            Observer.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out pVal);
            Project todo = pVal as Project;
            if (todo != null)
                path = todo.FullName;
            else
                _Log.Warn("Unsupported project object in OnBeforeCloseProject");
        }

        else if (Observer is IClangCodeSenseCompatibleProjectHost)
        {
            var proj = Observer as IVsProject;
            if(proj != null)
            { 
                if(ErrorHandler.Failed(proj.GetMkDocument(VSConstants.VSITEMID_ROOT, out path)))
                    _Log.Warn("Failed to extract project name from custom project object in OnBeforeCloseProject");
            }

        }

        if (path != null)
        { 

            ProjectWrapperBase active = null;
            lock (_EngineProjects)
            {
                _EngineProjects.TryGetValue(path , out active);
                _EngineProjects.Remove(path);
            }

            if (active != null)
            {
                actualList = active.Backend?.GetIncludePaths();
                if (active.Backend?.IsValid == false && h != null)
                    h.ShouldReset = true;
                active.Dispose();
            }
        }

        QueueWrapperReconciliation();
        OnHierarchyModified();
        return actualList;
    }

    /// <summary>
    /// The polling thread gets one second to finish after the wakeup event is set. Only then are
    /// solution notifications removed and wrappers disposed.
    /// </summary>
    public void Dispose()
    {
        _WakeupEvent.Set();
        if(!_ProjectConfigurationChangeThread.Join(1000))
		{
			try
			{
                _ProjectConfigurationChangeThread.Abort();
			}
			catch{}
		}

        if (_SolutionBuildManagerNotificationTableCookie != 0)
        {
            _SolutionBuildManager.UnadviseUpdateSolutionEvents(_SolutionBuildManagerNotificationTableCookie);
            _SolutionBuildManagerNotificationTableCookie = 0;
        }

		ReleaseAllProjects();
	}
	#endregion

	internal void ReattachProject(IVsHierarchy observer)
	{
		ReattachProjectWithReason(observer, null);
	}

	/// <summary>
	/// Closing and rewrapping happen in this order so that the old session's include paths can be
	/// handed to the new session.
	/// </summary>
	private void ReattachProjectWithReason(IVsHierarchy observer, ReattachInfo reparseReason)
	{
		var cachedBufferedChangeEvents = OnProjectClosing(observer, reparseReason);
		UpdateHierarchyIfSupported(observer, cachedBufferedChangeEvents,reparseReason );
		ProjectsChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Wrappers that have neither a session nor a Clang wrapper are left out of the progress count.
	/// </summary>
	private void OnHierarchyModified()
	{
		int count;
		lock (_EngineProjects)
			count = _EngineProjects.Values.Count(p => IsRealProject(p));

		cpp.RaiseProgress(count);
	}

	public void ReattachProjectFile(string projectPath)
    {
        ProjectWrapperBase p;
        lock (_EngineProjects)
        {
            if (!_EngineProjects.TryGetValue(projectPath, out p))
                return;
        }

        ReattachProject(p.Hierarchy);
    }

	private void ReattachWrapper(ProjectWrapperBase wrapper)
	{
		var hierarchy = wrapper.Hierarchy;
		ReattachProject(hierarchy);
	}

	public event EventHandler ProjectsChanged;

	public bool HasKernelReleaseProjects
	{
		get
		{
			lock(_EngineProjects)
				foreach(var kv in _EngineProjects)
					if(kv.Value.Profile?.Type == CodeSenseProfile.SpecialProjectType.KernelProject)
						return true;
			return false;
		}
	}

	#region Event handling

	/// <summary>
	/// ProjectsChanged is raised on every call. The pending list is passed on only when it is
	/// non-empty.
	/// </summary>
	private void QueueWrapperReconciliation(List<PendingWrapper> needUpdate = null)
	{
		ProjectsChanged?.Invoke(this, EventArgs.Empty);

		if (needUpdate != null && needUpdate.Count > 0)
			BackgroundTaskQueue.b3.b(() => ReattachAll(needUpdate));
	}

	/// <summary>
	/// Captures the wrapper together with the ReattachInfo it had when the snapshot was taken.
	/// </summary>
	private struct PendingWrapper
	{
		public ProjectWrapperBase Wrapper;
		public ReattachInfo Info;

		public PendingWrapper(ProjectWrapperBase a)
		{
			Wrapper = a;
			Info = a.PendingReattach;
		}
	}

    /// <summary>
    /// A wrapper already marked IsQueued is skipped, so a project listed twice is reattached only
    /// once.
    /// </summary>
    private void ReattachAll(List<PendingWrapper> needUpdate )
	{
		foreach(var prj in needUpdate)
		{
			if (prj.Wrapper.IsQueued)
				continue;
			prj.Wrapper.IsQueued = true;
            var proj = prj.Wrapper.Hierarchy;
			ReattachProjectWithReason(proj, prj.Info);
		}		
	}
	#endregion

	#region External interface (misc other areas)

	public string[] GetProjectPaths()
	{
		lock (_EngineProjects)
			return _EngineProjects.Keys.ToArray();
	}

	public CodeSenseBackend[] GetClangBackends()
	{
		lock (_EngineProjects)
			return _EngineProjects.Values.Select(p => p.Backend as CodeSenseBackend).Where(b => b != null).ToArray();
	}

	/// <summary>
	/// Builds a view of one project for display. Returns null for an unknown path or a wrapper
	/// without a profile. Each file's override is looked up by full path, ignoring case, and is
	/// null when there is none.
	/// </summary>
	internal ProjectSnapshot GetProjectSnapshot(string path, CppLanguageService.ObservableEngineStatus status)
	{
		lock (_EngineProjects)
		{
			if (!_EngineProjects.TryGetValue(path, out var active))
				return null;

			var snapshot = new ProjectSnapshot((CppProjectEngine.Interfaces.IObservableLanguageServiceStatus)status, (ICFLAGSDisplayer)cpp);
			var profile = active.Profile;
			if (profile == null)
				return null;

			var baseFolder = Path.GetDirectoryName(active.ProjectPath);
			Dictionary<string, string[]> customOverrides = new Dictionary<string, string[]>(StringComparer.InvariantCultureIgnoreCase);
			if (profile.PerFileConfigurations != null)
				foreach (var o in profile.PerFileConfigurations)
				{
					string fullPath;
					if (CodeSenseBackend.IsRemotePath(o.FilePathRelativeToProject))
						fullPath = o.FilePathRelativeToProject;
					else
						fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseFolder, o.FilePathRelativeToProject));

					customOverrides[fullPath] = o.CompilerArgumentsOverride?.AllFlags;
				}

			foreach (var f in active.Files)
			{
				var file= new ProjectSnapshot.FileSnapshot() { FullPath = f.Key, IncludedInBuild = f.Value, ArgsOverride = null };
				file.ArgsOverride = customOverrides.GetOrDefault(file.FullPath);
				snapshot.AllFiles.Add(file);
			}
			snapshot.CFLAGS = profile.DefaultCFLAGS?.Flags;
			snapshot.CXXFLAGS = profile.DefaultCXXFLAGS?.Flags;
			snapshot.ConfigurationAndPlatform = profile.ConfigurationAndPlatform;
			snapshot.FullPath = active.ProjectPath;

			return snapshot;
		}
	}

	/// <summary>
	/// A null source marks every project for refresh; an unknown path does nothing.
	/// </summary>
	internal void RequestRefresh(string source)
	{
		lock (_EngineProjects)
		{
			if (source == null)
			{
				foreach (var kv in _EngineProjects)
					kv.Value.MarkForRefresh();
				return;
			}
			ProjectWrapperBase project;
			if (_EngineProjects.TryGetValue(source, out project))
				project.MarkForRefresh();
		}
	}

	internal ICodeSenseSession GetBackendByPath(string path, bool bSetActive = true)
	{
		lock (_EngineProjects)
		{
			ProjectWrapperBase active;
			if (_EngineProjects.TryGetValue(path, out active))
			{
				if (bSetActive)
					_MostRecentFile = path;
				return active.Backend;
			}
			return null;
		}
	}

	/// <summary>
	/// With exactly one project, its session is returned regardless of history. Otherwise the last
	/// used project is chosen, through a nested call whose lock the same thread already holds.
	/// </summary>
	internal ICodeSenseSession GetActiveBackend()
	{
		lock (_EngineProjects)
		{
			if (_EngineProjects.Count == 1)
				foreach (var kv in _EngineProjects)
					return kv.Value.Backend;

			if (_MostRecentFile != null)
				return GetBackendByPath(_MostRecentFile, true);

			return null;
		}
	}
	#endregion

	/// <summary>
	/// Every wrapper checks whether its own active configuration changed. A copy is iterated so
	/// that a reattach, which removes and re-adds dictionary entries, does not disturb the
	/// enumeration.
	/// </summary>
	public int OnActiveProjectCfgChange(IVsHierarchy pIVsHierarchy)
	{
		if(m_NeedObserverInterop)
		{
			List<ProjectWrapperBase> subset = new List<ProjectWrapperBase>();

			lock (_EngineProjects)
				subset.AddRange(_EngineProjects.Values);

			foreach (ProjectWrapperBase project in subset)
				project.OnActiveConfigChanged();
		}

		return VSConstants.S_OK;
	}

	#region IVsUpdateSolutionEvents Members

	public int UpdateSolution_Begin(ref int pfCancelUpdate)
	{
		return VSConstants.S_OK;
	}

	public int UpdateSolution_Cancel()
	{
		return VSConstants.S_OK;
	}

	public int UpdateSolution_Done(int pfCancelled, int fSucceeded, int fModified)
	{
		return VSConstants.S_OK;
	}

	public int UpdateSolution_StartUpdate(ref int pfCancelUpdate)
	{
		return VSConstants.S_OK;
	}

	#endregion

	#region Multi-IntelliSense-project control
	public bool CanAccessProjectSettings(string projectPath)
	{
		ProjectWrapperBase project;
		lock (_EngineProjects)
			if (!_EngineProjects.TryGetValue(projectPath, out project))
				return false;

		// The profile is read outside the lock. An unknown path returns false without asking the
		// external integration.
		return externalIntegration.CanAccessCodeSenseSettings(project.Profile);

	}

	public CppProjectEngine.Interfaces.IProjectSettingsAccessor GetProjectSettingsAccessor(string projectPath)
	{
		ProjectWrapperBase project;
		lock (_EngineProjects)
		{
			if (!_EngineProjects.TryGetValue(projectPath, out project) || project == null)
				return null;
		}

		return externalIntegration.AccessCodeSenseSettings(project.Profile, project.GetIdeInfo());
	}

	public void SetPreferredProjectPath(string projectPath)
	{
		_LastProjectName = projectPath;
	}

	/// <summary>
	/// If the external integration asks for a refresh, the project is reattached, the user is told
	/// to retry, and OperationCanceledException aborts the search that was starting.
	/// </summary>
	public void OnMultiFileSearchStarting(string projectPath, MultiFileSearchOptions opType)
	{

		ProjectWrapperBase project;
		lock (_EngineProjects)
		{
			if (!_EngineProjects.TryGetValue(projectPath, out project) || project == null)
				return;
		}

		bool bRefreshProject = false;
		externalIntegration.OnMultiFileSearchOperationStarting(project.Hierarchy, project.Profile, this, (opType & MultiFileSearchOptions.WriteAccess) != 0, ref bRefreshProject);
		if (bRefreshProject)
		{
			ReattachProject(project.Hierarchy);
			MessageBox.Show("Project settings updated. Please retry the search again.", "Clang IntelliSense", MessageBoxButtons.OK, MessageBoxIcon.Information);
			throw new OperationCanceledException();
		}
	}

	/// <summary>
	/// A wrapper counts as supported if it has a session, or if it is a Clang wrapper even without
	/// one.
	/// </summary>
	private static bool IsRealProject(ProjectWrapperBase dummy)
	{
		if (dummy.Backend != null)
			return true;

		if (dummy is ClangProjectWrapper)
			return true;

		return false;


	}

	/// <summary>
	/// Returns false when no project is registered, and otherwise true only if every wrapper passes
	/// IsRealProject.
	/// </summary>
	public bool AreAllProjectsSupported()
    {
		lock (_EngineProjects)
		{
			if (_EngineProjects.Count == 0)
				return false;
			return _EngineProjects.Values.FirstOrDefault(p => !IsRealProject(p)) == null;

		}
	}

    public IClangCodeSenseCompatibleProject[] GetClangProjects()
    {
		lock (_EngineProjects)
			return _EngineProjects.Values.OfType<ClangProjectWrapper>().Select(p => p.ClangProject).ToArray();
	}

	#endregion
}
