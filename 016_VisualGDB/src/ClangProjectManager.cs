/*
 * Keeps one wrapper per project file path, pairing a project hierarchy with its source file set,
 * its code-sense profile and an optional compiler-flags backend, and answers which backend or
 * project path serves a given document. Project open and close events, renames and
 * active-configuration changes create, dispose or replace wrappers through HandleProjectOpening
 * and DetachProject. A background thread polls every wrapper once a second. A wrapper that records
 * a PendingReattach is later detached and reopened through NotifyWorkspaceChanged, which queues
 * the work with AppHost.BeginInvoke. The table is guarded by locking the dictionary itself, and
 * each wrapper's file set by locking that set.
 */
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using VisualGDB.Interfaces.Plugins;
using MeldeTia.Tools;
using ZalmeZa.Documents;
using CppProjectEngine.Interfaces;
using CodeSenseProfile = GalleRio.CppEngine.CodeSenseProfile;
using HeaderDiscoverySettings = GalleRio.CppEngine.HeaderDiscoverySettings;
using ConfigurationInvalidatedProjectArgs = GalleRio.CppEngine.ConfigurationInvalidatedProjectArgs;

/// <summary>
/// Implements IVsUpdateSolutionEvents only so that OnActiveProjectCfgChange is called; the other
/// update callbacks return S_OK and do nothing.
/// </summary>
internal class ClangProjectManager : IDisposable, IVsUpdateSolutionEvents, CppProjectEngine.Interfaces.IMultiProjectInformationProvider
{
	private readonly CodeSenseProfileProvider _ProjectFrontendFactory;
	private readonly DTE _DTE;
	private readonly IVCProjectResolver _VCAutomation;
	private readonly ICodeSenseProjectHost _ProjectHost;
	private readonly ILogger _Log;

	private readonly CppLanguageService.CppLanguageServiceObject _AssistDatabase;
	private readonly IVsSolution _Solution;
	private readonly IVsSolutionBuildManager _SolutionBuildManager;
	private readonly ProjectItemsEvents _ProjectItemEvents;

	/// <summary>
	/// True only when the service exposes a project load monitor; LoadSolutionProjects and
	/// OnActiveProjectCfgChange do nothing while it is false.
	/// </summary>
	private readonly bool _EnablePerFrameStateUpdate;
	/// <summary>
	/// Set by Dispose; RegularUpdate waits on it for one second between passes, so setting it ends
	/// the loop at its next wait.
	/// </summary>
	private readonly ManualResetEvent Thread_StopEvent;
	private readonly System.Threading.Thread Thread;
	public const string VisualGdbFolderName = ".visualgdb";

	private uint _SolutionBuildEventsCookie;
	/// <summary>
	/// Keys are project file full paths compared case-insensitively, so "C:\A\p.vcxproj" and
	/// "c:\a\P.VCXPROJ" name one entry; the dictionary is also the lock object for every read and
	/// write of the table.
	/// </summary>
	private readonly Dictionary<string, ProjectWrapper> ProjectsByFullName = new Dictionary<string, ProjectWrapper>(StringComparer.InvariantCultureIgnoreCase);

	/// <summary>
	/// Key of the project last matched by FindDocumentWrapper or fetched through GetProjectWrapper
	/// with switchCodeBase; GetActiveBackend falls back to it when more than one project is loaded.
	/// </summary>
	string _MostRecentlyActiveProject;
	/// <summary>
	/// Hierarchies whose active configuration could not be found in AttachToProject; only the keys
	/// matter, and OnSolutionLoaded retries them while OnSolutionClosed drops them. It is locked on
	/// itself.
	/// </summary>
	Dictionary<IVsHierarchy, bool> PendingProjects = new Dictionary<IVsHierarchy, bool>();

	static readonly Guid VCProjectGuid = new Guid("8bc9ceb8-8b4a-11d0-8d11-00a0c91bc942");
	/// <summary>
	/// Property id that OnPropertyChanged compares against before re-reading a file's build
	/// exclusion.
	/// </summary>
	const int OverlayIconIndexPropertyId = -2048;
	bool _IsClangEngineRunning;

	public event EventHandler ProjectsChanged;
	public event EventHandler WorkspaceChanged;

	/// <summary>
	/// Set by SetDebugSessionProject; FindDocumentWrapper returns this project's wrapper when no
	/// project contains the document.
	/// </summary>
	string _FrontendProjectName;
	/// <summary>
	/// Cache behind SolutionPath; filled lazily by its getter and by OnSolutionLoaded, cleared on
	/// solution close.
	/// </summary>
	string _SolutionPath;

	/// <summary>
	/// Follows the solution through the service's project load monitor (projects opened and
	/// closed, the solution opened and closed), the project items' renames and the solution's build
	/// configuration changes; a background thread refreshes the projects' compiler flags every
	/// second until Dispose.
	/// </summary>
	public ClangProjectManager(CppLanguageService.CppLanguageServiceObject service, DTE dte, CodeSenseProfileProvider frontendFactory, ICodeSenseProjectHost projectHost)
	{
		_AssistDatabase = service;
		_DTE = dte;
		_ProjectFrontendFactory = frontendFactory;
		_ProjectHost = projectHost;
		_Log = service.DebugLogger;
		_VCAutomation = new VcProjectFactory();
		_Solution = service.GetService<SVsSolution, IVsSolution>();
		_SolutionBuildManager = service.GetService<SVsSolutionBuildManager, IVsSolutionBuildManager>();
		// The cookie stays 0 when no build manager service was found, and Dispose only unadvises a
		// nonzero cookie.
		_SolutionBuildManager?.AdviseUpdateSolutionEvents(this, out _SolutionBuildEventsCookie);

		// When the DTE events object is not an Events2, file renames are not followed at all.
		_ProjectItemEvents = (dte.Events as EnvDTE80.Events2)?.ProjectItemsEvents;
		if (_ProjectItemEvents != null)
			_ProjectItemEvents.ItemRenamed += OnProjectRenamed;

		// The already loaded projects are enumerated (LoadSolutionProjects) and the configuration
		// changes followed only while the IDE's project events reach this manager.
		var monitor = service.ProjectLoadMonitor;
		_EnablePerFrameStateUpdate = monitor != null;
		if (monitor != null)
		{
			monitor.HierarchyOpened += OnProjectOpened;
			monitor.HierarchyClosed += OnProjectClosing;
			monitor.BuildStarted += OnSolutionLoaded;
			monitor.BuildFinished += OnSolutionClosed;
		}

		Thread_StopEvent = new ManualResetEvent(false);
		// A background thread, so it does not keep the process alive; Dispose stops it explicitly.
		Thread = new System.Threading.Thread(RegularUpdate) { IsBackground = true, Name = "Clang IntelliSense project updater" };
		Thread.Start();
	}

	/// <summary>
	/// Notifies the engine only on a transition, so repeated calls with the same value do nothing;
	/// the flag starts false, so the first call with true always notifies.
	/// </summary>
	public void UpdateClangEngineState(bool clangEngineIsRunning)
	{
		if (_IsClangEngineRunning == clangEngineIsRunning)
			return;

		// The flag is stored after the notification, so if the notification throws the stored
		// state is unchanged and the next call tries again.
		_AssistDatabase.InnerService.TryNotifyStartStopCppEngine(clangEngineIsRunning, SolutionPath);
		_IsClangEngineRunning = clangEngineIsRunning;
	}

	/// <summary>
	/// Asks the solution for loaded projects of the type in VCProjectGuid and feeds each to
	/// OnProjectOpened; the loop fetches one hierarchy at a time and stops on a failed call, on
	/// zero fetched or on a null entry.
	/// </summary>
	public void LoadSolutionProjects()
	{
		if (_EnablePerFrameStateUpdate)
		{
			// Copied into a local because GetProjectEnum takes the GUID by ref.
			Guid guid = VCProjectGuid;
			if (ErrorHandler.Succeeded(_Solution.GetProjectEnum((uint)__VSENUMPROJFLAGS.EPF_LOADEDINSOLUTION, ref guid, out var enumerator)) && enumerator != null)
			{
				var projectBuffer = new IVsHierarchy[1];
				uint fetched;
				while(ErrorHandler.Succeeded(enumerator.Next(1, projectBuffer, out fetched)) && fetched == 1 && projectBuffer[0] != null)
				{
					OnProjectOpened(projectBuffer[0], false);
				}
			}
		}
	}

	/// <summary>
	/// WaitOne returns true once the stop event is set, ending the loop; otherwise the 1000 ms
	/// timeout elapses and one pass runs. The wrappers are copied under the lock and RefreshAsync
	/// is called outside it, so profile rebuilds do not hold the table lock.
	/// </summary>
	private void RegularUpdate()
	{
		while(!Thread_StopEvent.WaitOne(1000, false))
		{
			try
			{
				List<ProjectWrapper> projects;
				lock (ProjectsByFullName)
					projects = ProjectsByFullName.Values.ToList();

				foreach (var p in projects)
					p.RefreshAsync();

				// ProjectEntry captures each wrapper's PendingReattach at this moment; until
				// ReattachProject replaces that wrapper it is reported again on every pass, and
				// the isReattaching check in NotifyWorkspaceChanged keeps it from being reattached
				// twice.
				var receivedChanges = projects.Select(p => new ProjectEntry(p)).Where(x => x.Request != null).ToList();
				if (receivedChanges.Count > 0)
					NotifyWorkspaceChanged(receivedChanges);
			}
			catch(Exception ex)
			{
				// A failure is logged and the loop simply runs again one second later.
				_Log.LogException(ex, "while trying to update compiler flags for a project");
			}
		}
	}


	/// <summary>
	/// Only physical-file items are handled: the item Kind is stripped of braces and compared
	/// case-insensitively with GUID_ItemType_PhysicalFile in its default string form.
	/// </summary>
	private void OnProjectRenamed(EnvDTE.ProjectItem sender, string oldName)
	{
		try
		{
			if (!(StringComparer.InvariantCultureIgnoreCase.Compare(sender.Kind.Trim('{', '}'), (VSConstants.GUID_ItemType_PhysicalFile.ToString())) == 0))
				return;

			ProjectWrapper wrapper;
			lock (ProjectsByFullName)
				ProjectsByFullName.TryGetValue(sender.ContainingProject.FullName, out wrapper);

			if (wrapper != null)
			{
				var fileName = sender.get_FileNames(0);

				// The old path is rebuilt from the new file's directory and oldName, e.g. new
				// "C:\src\b.cpp" with oldName "a.cpp" gives "C:\src\a.cpp".
				wrapper.OnFileRenamed(Path.Combine(Path.GetDirectoryName(fileName), oldName), fileName);
			}

			// Raised even when no wrapper owns the renamed file.
			NotifyWorkspaceChanged(null);
		}
		catch (Exception ex)
		{
			_Log.LogException(ex, "while handling ItemRenamed event");
		}
	}

	/// <summary>
	/// Returns null for extensions other than .vcproj and .vcxproj, when the active configuration
	/// is not known yet (the hierarchy is queued), when its canonical name is empty, or when no VC
	/// configuration has that name. Otherwise it always returns a HierarchyProjectWrapper, whose
	/// backend may be null.
	/// </summary>
	private ProjectWrapper AttachToProject(IVsHierarchy hierarchy, string fullName, CodeSenseProfile profile)
	{
		// Lower-cased so ".VCXPROJ" passes the same check.
		var ext = Path.GetExtension(fullName).ToLower();
		if (ext != ".vcproj" && ext != ".vcxproj")
			return null;

		IVsProjectCfg[] activeConfig = new IVsProjectCfg[1];
		if (ErrorHandler.Failed(_SolutionBuildManager.FindActiveProjectCfg(IntPtr.Zero, IntPtr.Zero, hierarchy, activeConfig)) || activeConfig[0] == null)
		{
			// Retried by OnSolutionLoaded, which sends the hierarchy through OnProjectOpened
			// again.
			lock (PendingProjects)
				PendingProjects[hierarchy] = true;
			return null;
		}

		string canonicalName;
		if (ErrorHandler.Failed(activeConfig[0].get_CanonicalName(out canonicalName)) || string.IsNullOrEmpty(canonicalName))
			return null;

		object project_dte;
		hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out project_dte);

		// The exception propagates to HandleProjectOpening, which logs it and registers nothing.
		if (!(project_dte is global::EnvDTE.Project VSProject))
			throw new Exception("Automation object for " + fullName + " is of an unexpected type");

		var Project = _VCAutomation.GetVCProject(_DTE.Solution, VSProject);
		// The VC configuration is matched by exact name including platform against the active
		// canonical name, e.g. "Debug|Win32".
		var vcConfig = Project.Configurations.FirstOrDefault(n => n.NameIncludingPlatform == canonicalName);
		if (vcConfig == null)
			return null;

		SourceFileSet cppFiles = new SourceFileRegistry();

		// Every file with a supported extension is registered; it is marked enabled only if it has
		// a source extension and is not excluded from the build in the active configuration, so
		// other supported files are kept as disabled entries.
		foreach (var f in Project.AllFileObjects)
		{
			var path = f.FullPath;
			var ext_lower = Path.GetExtension(path);
			if (_AssistDatabase.IsSupportedFileExtension(ext_lower))
				cppFiles.AddFile(new DocumentPath(path), !f.IsExcludedFromBuild(canonicalName) && _AssistDatabase.IsSourceFileExtension(ext_lower));
		}

		_Log.Log(string.Format("{0}: found {1} source files", fullName, cppFiles.Count));

		var frontend = new DteProjectLocator(_VCAutomation, _Solution, VSProject);

		// With no profile supplied and a NativeProfile selection, no profile is built here; the
		// wrapper is created without a backend, and its first RefreshAsync builds the profile on
		// the background thread.
		bool postponedBootstrap = false;
		if (profile == null)
		{
			var selection = _ProjectFrontendFactory.CreateSelection(VSProject, vcConfig.NameIncludingPlatform, _AssistDatabase);
			if (selection.Kind == CodeSenseProfileProvider.ProfileKind.NativeProfile)
				postponedBootstrap = true;
			else
				profile = _ProjectFrontendFactory.BuildCodeSenseProfile(selection, _AssistDatabase);
		}

		if (profile != null)
		{
			try
			{
				// Two macros are expanded in one call joined by '|' and split apart. An explicit
				// directory wins and is made absolute against the project's directory; with
				// neither set, the path is the solution directory, the VisualGdbFolderName folder,
				// CodeDBFolderName, then "<project>-<config>". E.g. solution "C:\S\s.sln", project
				// P, configuration "Debug|x64" gives
				// "C:\S\.visualgdb\<CodeDBFolderName>\P-Debug-x64".
				var dirs = (vcConfig.ExpandMacros("$(DravidorCodeDBDirectoryBase)|$(DravidorCodeDBDirectory)") ?? "").Split('|');
				var dirBase = dirs.TryGet(0);
				var dirExplicit = dirs.TryGet(1);
				string path;
				if (!string.IsNullOrEmpty(dirExplicit))
				{
					if (!Path.IsPathRooted(dirExplicit))
						dirExplicit = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(fullName), dirExplicit));
					path = dirExplicit;
				}
				else if (string.IsNullOrEmpty(dirBase))
					path = string.Format(@"{0}\.visualgdb\{1}\{2}-{3}",
						Path.GetDirectoryName(string.IsNullOrEmpty(_DTE.Solution.FullName) ? fullName : _DTE.Solution.FullName).TrimEnd('\\'),
						_AssistDatabase.Settings.Indexing.Other.CodeDBFolderName,
						Project.Name,
						vcConfig.NameIncludingPlatform.Replace('|', '-'));
				else
				{
					// A base directory yields "<base>\<CodeDBFolderName>\<project>", with no
					// configuration part.
					if (!Path.IsPathRooted(dirBase))
						dirBase = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(fullName), dirBase));
					path = string.Format(@"{0}\{1}\{2}", dirBase.TrimEnd('\\'), _AssistDatabase.Settings.Indexing.Other.CodeDBFolderName, Project.Name);
				}

				var context = new ProjectFrontend(this, fullName, path, null);
				var indexer = _ProjectHost.CreateCompilerFlags(context, cppFiles, profile);

				// A null indexer falls through to the wrapper without a backend created at the
				// end.
				if (indexer != null)
					return new HierarchyProjectWrapper(this, hierarchy, frontend, vcConfig, indexer, cppFiles, profile, false);
			}
			catch (Exception ex)
			{
				// Any failure while building the backend is logged, and a wrapper without a
				// backend is still returned.
				_Log.LogException(ex, "while trying to create a project back-end for " + fullName);
			}

		}
		else
			_Log.Log("Clang IntelliSense not enabled for " + fullName);

		if (postponedBootstrap)
			_Log.Log("Clang IntelliSense will do background initialization for " + fullName);

		// A wrapper without a backend still holds the file set, so FindDocumentWrapper can match
		// its files and TryResolveProjectPath can report the project.
		return new HierarchyProjectWrapper(this, hierarchy, frontend, vcConfig, null, cppFiles, null, postponedBootstrap);
	}

	/// <summary>
	/// Accepts hierarchies of the VCProjectGuid type or those implementing
	/// IClangCodeSenseCompatibleProjectHost. It replaces any wrapper registered under the same
	/// path, builds a new one and registers it, and returns true only when one was registered;
	/// openedFiles and request come from ReattachProject.
	/// </summary>
	bool HandleProjectOpening(IVsHierarchy hierarchy, List<string> openedFiles = null, ReattachRequest request = null)
	{
		try
		{
			Guid guid;
			hierarchy.GetGuidProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_TypeGuid, out guid);
			if (guid != VCProjectGuid && !(hierarchy is CppProjectEngine.Interfaces.IClangCodeSenseCompatibleProjectHost))
				return false;

			// The root document moniker becomes the table key; a failure throws into the catch
			// below, which returns false.
			ErrorHandler.ThrowOnFailure(((IVsProject)hierarchy).GetMkDocument(VSConstants.VSITEMID_ROOT, out var fullName));


			ProjectWrapper existing = null;
			var wasThereAnyExistingProjects = false;
			lock (ProjectsByFullName)
			{
				ProjectsByFullName.TryGetValue(fullName, out existing);
				ProjectsByFullName.Remove(fullName);

				// Counted after the removal, so if no new wrapper is built, the engine state
				// reflects only the remaining projects.
				wasThereAnyExistingProjects = ProjectsByFullName.Count > 0;
			}
			if (existing != null)
				existing.Dispose();

			var reattachText = "";
			if (request != null)
				reattachText = " (reattach reason: " + request.Reason + ")";

			ProjectWrapper wrapper;
			using (_Log.BeginOperation("Wrapping " + fullName + reattachText))
			{
				if (guid == VCProjectGuid)
					wrapper = AttachToProject(hierarchy, fullName, request?.Profile);
				else if (hierarchy is CppProjectEngine.Interfaces.IClangCodeSenseCompatibleProjectHost codeSenseHost && codeSenseHost.Project is CppProjectEngine.Interfaces.IClangCodeSenseCompatibleProject codeSenseProject)
				{
					// The custom project receives the engine's code-sense service and callbacks
					// before its profile and sources are requested.
					codeSenseProject.Initialize(_AssistDatabase?.InnerService.GetCppCodeSenseService(), _AssistDatabase.InnerService.EngineCallbacks);
					// Values carried by a reattach request take precedence over freshly computed
					// ones.
					var profile = request?.Profile ?? codeSenseProject.BuildInitialCodeSenseProfile();
					SourceFileSet sources = request?.Files ?? codeSenseProject.GetAllSourceFiles(false);
					ICompilerFlagsCodeSense indexer = null;
					if (profile != null)
					{
						var computedSolutionPath = _DTE.Solution.FullName;
						// An empty solution name makes the project file's directory the base for
						// the code database directory.
						if (computedSolutionPath == "")
							computedSolutionPath = fullName;
						var context = new ProjectFrontend(this, fullName, codeSenseProject.GetCodeDatabaseDirectory(Path.GetDirectoryName(computedSolutionPath), _AssistDatabase.Settings.Indexing.Other.CodeDBFolderName), codeSenseProject);
						indexer = _ProjectHost.CreateCompilerFlags(context, sources, profile);
					}

					// Created even with a null profile and no backend;
					// IsValidFrontendImplementation still counts such wrappers as valid.
					wrapper = new CodeSenseProjectWrapper(this, hierarchy, codeSenseProject, fullName, indexer, sources, profile);
				}
				else
					wrapper = null;
			}

			if (wrapper == null)
			{
				// Nothing was registered; the engine keeps running only if other projects remain.
				UpdateClangEngineState(wasThereAnyExistingProjects);
				return false;
			}

			lock (ProjectsByFullName)
				ProjectsByFullName[fullName] = wrapper;

			UpdateClangEngineState(true);

			// Hands the new backend the files the previous backend had included; null on a first
			// open.
			wrapper.Backend?.HookOpenFiles(openedFiles);

			// ForceRebuild comes from UpdateProfile's StartedSupportingProject, the
			// TooManyFilesChanged request, or DetachProject for a backend that is not VC++-based.
			if (request != null && request.ForceRebuild)
				_AssistDatabase.InnerService.RefreshEngine();

			return true;
		}
		catch (Exception ex)
		{
			_Log.LogException(ex, "while trying to extract project compiler arguments");
			return false;
		}
	}

	/// <summary>
	/// The whole search runs under the table lock. Order: with no file-set match and "://" in the
	/// path, a wrapper whose backend claims the path; then a single match; then a choice among
	/// several by MultipleMatchMode; then the debug-session project; else null. Only the single and
	/// multiple cases update _MostRecentlyActiveProject.
	/// </summary>
	private ProjectWrapper FindDocumentWrapper(string fullPath, List<KeyValuePair<string, ICompilerFlagsCodeSense>> projectsFound = null, System.Text.StringBuilder debug = null)
	{
		lock (ProjectsByFullName)
		{
			var matches = new List<ProjectWrapper>();

			bool anyLooksLikeURL = fullPath.Contains("://");
			ProjectWrapper anyUrlMatch = null;

			// Enumeration order decides ties: among several matches with a backend, the last one
			// enumerated is kept, and likewise among those without one.
			foreach (var kv in ProjectsByFullName)
			{
				if (kv.Value.ContainsFile2(fullPath))
				{
					matches.Add(kv.Value);
					projectsFound?.Add(new KeyValuePair<string, ICompilerFlagsCodeSense>(kv.Key, kv.Value.Backend));
				}
				else if (anyLooksLikeURL)
				{
					// The URL check is made only for wrappers whose file set lacks the path; the
					// last such wrapper whose backend claims it wins.
					if (kv.Value.Backend?.ContainsFile(fullPath) ?? false)
						anyUrlMatch = kv.Value;
				}
			}

			if (matches.Count == 0 & anyLooksLikeURL && anyUrlMatch != null)
			{
				debug?.Append("matched by URL");
				return anyUrlMatch;
			}

			if (matches.Count == 1)
			{
				debug?.Append("matched uniquely out of " + ProjectsByFullName.Count);
				_MostRecentlyActiveProject = matches[0].projectPath;
				return matches[0];
			}

			if (matches.Count > 0)
			{
				ProjectWrapper bestMatch_exact = null;
				ProjectWrapper bestMatch_secondary = null;
				// E.g. matches A (backend), B (none), C (backend) give exact C and secondary B;
				// PreferClangCodingAssistance picks C, any other mode picks B.
				foreach (var match in matches)
				{
					if (match.Backend != null)
						bestMatch_exact = match;
					else
						bestMatch_secondary = match;
				}

				ProjectWrapper bestMatch;
				if (bestMatch_exact != null && bestMatch_secondary != null)
				{
					if (_AssistDatabase.Settings.Other.MultipleMatchMode == CppProjectEngine.Settings.CppLanguageServiceSettings.MultipleMatchMode.PreferClangCodingAssistance)
						bestMatch = bestMatch_exact;
					else
						bestMatch = bestMatch_secondary;
				}
				else
					bestMatch = bestMatch_exact ?? bestMatch_secondary;

				_MostRecentlyActiveProject = bestMatch.projectPath;
				debug?.Append("priority-matched out of " + matches.Count + " matches");
				return bestMatch;
			}

			if (_FrontendProjectName != null && ProjectsByFullName.TryGetValue(_FrontendProjectName, out var fallback))
			{
				debug?.Append("fallback-matched by debug session");
				return fallback;
			}
			return null;
		}
	}

	/// <summary>
	/// Null either when no wrapper matches or when the matching wrapper has no backend.
	/// </summary>
	public ICompilerFlagsCodeSense FindBackend(string fullPath, List<KeyValuePair<string, ICompilerFlagsCodeSense>> projectsFound = null, System.Text.StringBuilder debug = null)
	{
		return FindDocumentWrapper(fullPath, projectsFound, debug)?.Backend;
	}

	/// <summary>
	/// projectPath is set whenever a wrapper matches, even when false is returned; true means a
	/// backend exists or a HierarchyProjectWrapper still has its background initialization queued.
	/// </summary>
	public bool TryResolveProjectPath(string fullPath, out string projectPath, System.Text.StringBuilder debug = null)
	{
		var res = FindDocumentWrapper(fullPath, null, debug);
		projectPath = res?.projectPath;
		if (res?.Backend != null)
			return true;
		if (res is HierarchyProjectWrapper && (res as HierarchyProjectWrapper).reloadQueued)
			return true;
		return false;
	}

	/// <summary>
	/// Disposes all wrappers, drops queued hierarchies, raises ProjectsChanged and clears the
	/// cached solution path so the next SolutionPath read asks the solution again.
	/// </summary>
	private void OnSolutionClosed()
	{
		DetachAllProjects();
		lock (PendingProjects)
		{
			if (PendingProjects.Count > 0)
				_Log.Log(string.Format("Found {0} pending projects while closing solution", PendingProjects.Count), Constants.Warning);
			PendingProjects.Clear();
		}
		ProjectsChanged?.Invoke(this, EventArgs.Empty);
		SolutionPath = null;
	}

	/// <summary>
	/// The table is emptied under the lock before the wrappers are disposed, so lookups during
	/// disposal find nothing; the engine is then marked stopped.
	/// </summary>
	private void DetachAllProjects()
	{
		List<ProjectWrapper> projects;
		lock (ProjectsByFullName)
		{
			projects = ProjectsByFullName.Values.ToList();
			ProjectsByFullName.Clear();
		}
		foreach (var project in projects)
			project.Dispose();
		UpdateClangEngineState(false);
		NotifyWorkspaceChanged(null);
	}

	/// <summary>
	/// The added flag and the result of HandleProjectOpening are ignored; WorkspaceChanged is
	/// raised either way.
	/// </summary>
	private void OnProjectOpened(IVsHierarchy hierarchy, bool added)
	{
		HandleProjectOpening(hierarchy, null, null);
		NotifyWorkspaceChanged(null);
	}

	/// <summary>
	/// Each queued hierarchy is retried and may be queued again if its active configuration is
	/// still unknown; the solution file path is cached afterwards.
	/// </summary>
	private void OnSolutionLoaded()
	{
		var pending = new List<IVsHierarchy>();
		lock (PendingProjects)
		{
			pending.AddRange(PendingProjects.Keys);
			PendingProjects.Clear();
		}

		if (pending.Count > 0)
		{
			foreach (var hierarchy in pending)
				OnProjectOpened(hierarchy, false);
		}

		_Solution.GetSolutionInfo(out _, out var solutionFile, out _);
		SolutionPath = solutionFile;
	}

	/// <summary>
	/// The removed flag is ignored; the engine state follows whether other projects remain.
	/// </summary>
	private void OnProjectClosing(IVsHierarchy hierarchy, bool removed)
	{
		DetachProject(hierarchy, null, false);
	}

	/// <summary>
	/// The path is taken from the automation object's FullName for the VCProjectGuid type and from
	/// GetMkDocument for custom hosts; if none is found, only WorkspaceChanged is raised.
	/// ReattachProject passes keepEngineState so the engine is not stopped between detaching and
	/// reopening the only project.
	/// </summary>
	private List<string> DetachProject(IVsHierarchy hierarchy, ReattachRequest request, bool keepEngineState = false)
	{
		lock (PendingProjects)
		{
			if (PendingProjects.Remove(hierarchy))
				_Log.Log("A project closed while still pending active configuration determination", Constants.Warning);
		}

		List<string> openedFiles = null;
		Guid guid;
		hierarchy.GetGuidProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_TypeGuid, out guid);
		string fullName = null;
		if (guid == VCProjectGuid)
		{
			object project_dte = null;
			hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out project_dte);
			if (project_dte is global::EnvDTE.Project VSProject)
				fullName = VSProject.FullName;
			else
				_Log.Log("Unsupported project object in OnBeforeCloseProject", Constants.Warning);
		}
		else if (hierarchy is CppProjectEngine.Interfaces.IClangCodeSenseCompatibleProjectHost)
		{
			// A custom host that is not an IVsProject leaves fullName null without a log entry.
			if (hierarchy is IVsProject vsProject && ErrorHandler.Failed(vsProject.GetMkDocument(VSConstants.VSITEMID_ROOT, out fullName)))
				_Log.Log("Failed to extract project name from custom project object in OnBeforeCloseProject", Constants.Warning);
		}

		if (fullName != null)
		{
			ProjectWrapper wrapper = null;
			bool anyProjectsLeft;
			lock (ProjectsByFullName)
			{
				ProjectsByFullName.TryGetValue(fullName, out wrapper);
				ProjectsByFullName.Remove(fullName);
				anyProjectsLeft = ProjectsByFullName.Count > 0;
			}

			if (!keepEngineState)
				UpdateClangEngineState(anyProjectsLeft);

			if (wrapper != null)
			{
				openedFiles = wrapper.Backend?.GetIncludedFiles();
				// A backend that is not VC++-based forces a full engine refresh once the reattach
				// completes.
				if (wrapper.Backend?.IsVcppBased == false && request != null)
					request.ForceRebuild = true;
				wrapper.Dispose();
			}
		}

		NotifyWorkspaceChanged(null);
		// The files open in the old backend are returned so the new backend can take them over
		// through HookOpenFiles.
		return openedFiles;
	}

	/// <summary>
	/// Order: signal the updater, wait up to one second and abort it if still running (any
	/// exception from the abort is ignored), unadvise the build events, then dispose every wrapper.
	/// </summary>
	public void Dispose()
	{
		Thread_StopEvent.Set();
		if (!Thread.Join(1000))
		{
			try
			{
				Thread.Abort();
			}
			catch
			{
			}
		}

		if (_SolutionBuildEventsCookie != 0)
		{
			_SolutionBuildManager.UnadviseUpdateSolutionEvents(_SolutionBuildEventsCookie);
			_SolutionBuildEventsCookie = 0;
		}

		DetachAllProjects();
	}

	/// <summary>
	/// Reattaches with no request, so the profile and files are rebuilt from scratch.
	/// </summary>
	internal void RefreshProject(IVsHierarchy hierarchy)
	{
		ReattachProject(hierarchy, null);
	}

	/// <summary>
	/// The files returned by DetachProject pass to the new backend; the new wrapper starts with
	/// isReattaching false, and WorkspaceChanged is raised again after DetachProject's own
	/// notification.
	/// </summary>
	private void ReattachProject(IVsHierarchy hierarchy, ReattachRequest request)
	{
		var openedFiles = DetachProject(hierarchy, request, true);
		HandleProjectOpening(hierarchy, openedFiles, request);
		WorkspaceChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// An unknown path is ignored; the lookup lock is released before the reattach begins.
	/// </summary>
	public void RefreshProjectByPath(string projectPath)
	{
		ProjectWrapper wrapper;
		lock (ProjectsByFullName)
		{
			if (!ProjectsByFullName.TryGetValue(projectPath, out wrapper))
				return;
		}

		RefreshProject(wrapper.hierarchy);
	}

	/// <summary>
	/// Used by HierarchyProjectWrapper.OnConfigurationChanged when the active configuration name
	/// differs from the stored one.
	/// </summary>
	private void RefreshWrapper(ProjectWrapper wrapper)
	{
		var hierarchy = wrapper.hierarchy;
		RefreshProject(hierarchy);
	}

	/// <summary>
	/// True if any registered profile has the KernelRelease type; wrappers without a profile are
	/// skipped.
	/// </summary>
	public bool HasKernelReleaseProjects
	{
		get
		{
			lock (ProjectsByFullName)
			{
				foreach (var kv in ProjectsByFullName)
				{
					if (kv.Value.Profile?.Type == CodeSenseProfile.SpecialProjectType.KernelRelease)
						return true;
				}
			}
			return false;
		}
	}

	/// <summary>
	/// A lookup failure is swallowed and leaves null, so the next read tries again; with no
	/// solution service, the stored value is returned as is.
	/// </summary>
	public string SolutionPath
	{
		get
		{
			if (_SolutionPath == null && _Solution != null)
			{
				try
				{
					_Solution.GetSolutionInfo(out _, out _SolutionPath, out _);
				}
				catch
				{
				}
			}
			return _SolutionPath;
		}
		private set
		{
			_SolutionPath = value;
		}
	}

	/// <summary>
	/// WorkspaceChanged fires synchronously on the caller's thread, which may be the updater
	/// thread. Reattaches are queued through AppHost.BeginInvoke, and isReattaching is set before
	/// each one so a duplicate entry for the same wrapper from a later pass is skipped.
	/// </summary>
	private void NotifyWorkspaceChanged(List<ProjectEntry> entries = null)
	{
		WorkspaceChanged?.Invoke(this, EventArgs.Empty);
		if (entries != null && entries.Count > 0)
		{
			AppHost.BeginInvoke(() =>
			{
				foreach (var entry in entries)
				{
					if (!entry.Wrapper.isReattaching)
					{
						entry.Wrapper.isReattaching = true;
						ReattachProject(entry.Wrapper.hierarchy, entry.Request);
					}
				}
			});
		}
	}

	/// <summary>
	/// Returns a copy taken under the lock, so callers may enumerate it freely.
	/// </summary>
	public string[] GetProjectPaths()
	{
		lock (ProjectsByFullName)
			return ProjectsByFullName.Keys.ToArray();
	}

	public IClangProjectEntry[] GetProjectWrappers()
	{
		lock (ProjectsByFullName)
			return ProjectsByFullName.Values.ToArray();
	}

	/// <summary>
	/// Returns null for an unknown project or one without a profile. Per-file overrides whose paths
	/// are relative are resolved against the project directory, e.g. project "C:\P\p.vcxproj" with
	/// "src\a.c" gives "C:\P\src\a.c".
	/// </summary>
	internal GalleRio.CppEngine.ProjectSnapshot GetProjectSnapshot(string canonicalName, CppLanguageService.ObservableEngineStatus status)
	{
		lock (ProjectsByFullName)
		{
			if (!ProjectsByFullName.TryGetValue(canonicalName, out var impl))
				return null;
			var rs = new GalleRio.CppEngine.ProjectSnapshot(status, _AssistDatabase);
			var prof = impl.Profile;
			if (prof == null)
				return null;

			var dir = Path.GetDirectoryName(impl.projectPath);
			var fileOverrides = new Dictionary<string, string[]>(StringComparer.InvariantCultureIgnoreCase);
			if (prof.PerFileConfigurations != null)
			{
				foreach (var ov in prof.PerFileConfigurations)
				{
					string ovPath;
					if (!PathUtil2.IsRelative(ov.FilePathRelativeToProject))
						ovPath = ov.FilePathRelativeToProject;
					else
						ovPath = Path.GetFullPath(Path.Combine(dir, ov.FilePathRelativeToProject));

					// A later override for the same path replaces an earlier one; the lookup below
					// is case-insensitive.
					fileOverrides[ovPath] = ov.CompilerArgumentsOverride?.AllFlags;
				}
			}

			foreach (var f in impl.SourceFiles)
			{
				var sf = new GalleRio.CppEngine.ProjectSnapshot.FileSnapshot
				{
					FullPath = f.Path.FullPath,
					IncludedInBuild = f.IsEnabled
				};
				sf.ArgsOverride = fileOverrides.GetOrDefault(sf.FullPath);
				rs.AllFiles.Add(sf);
			}

			rs.CFLAGS = prof.DefaultCFLAGS?.Flags;
			rs.CXXFLAGS = prof.DefaultCXXFLAGS?.Flags;
			rs.ConfigurationAndPlatform = prof.ConfigurationAndPlatform;
			rs.FullPath = impl.projectPath;

			return rs;
		}
	}

	/// <summary>
	/// A null name marks every project; an unknown name is ignored. The mark takes effect at the
	/// next updater pass through ShouldRecheck.
	/// </summary>
	internal void MarkProjectForRecheck(string canonicalName)
	{
		lock (ProjectsByFullName)
		{
			if (canonicalName == null)
			{
				foreach (var prj in ProjectsByFullName)
					prj.Value.MarkForRecheck();
			}
			else if (ProjectsByFullName.TryGetValue(canonicalName, out var prj))
				prj.MarkForRecheck();
		}

	}

	internal ICompilerFlagsCodeSense GetBackend(string canonicalName, bool switchCodeBase = true)
	{
		return GetProjectWrapper(canonicalName, switchCodeBase)?.Backend;
	}

	/// <summary>
	/// With switchCodeBase true, the project found becomes the one GetActiveBackend returns while
	/// several projects are loaded.
	/// </summary>
	internal IClangProjectEntry GetProjectWrapper(string canonicalName, bool switchCodeBase = true)
	{
		lock (ProjectsByFullName)
		{
			if (ProjectsByFullName.TryGetValue(canonicalName, out var rs))
			{
				if (switchCodeBase)
					_MostRecentlyActiveProject = canonicalName;
				return rs;
			}
			return null;
		}
	}

	/// <summary>
	/// One loaded project yields its backend; several yield the last active one's; none yields
	/// null. GetBackend takes the same lock again, which C# allows on the same thread.
	/// </summary>
	internal ICompilerFlagsCodeSense GetActiveBackend()
	{
		lock (ProjectsByFullName)
		{
			if (ProjectsByFullName.Count == 1)
			{
				foreach (var kv in ProjectsByFullName)
					return kv.Value.Backend;
			}
			else if (_MostRecentlyActiveProject != null)
				return GetBackend(_MostRecentlyActiveProject, true);
		}
		return null;

	}

	/// <summary>
	/// The hierarchy argument is ignored: every wrapper re-checks itself. HierarchyProjectWrapper
	/// reattaches when its active configuration changed, and CodeSenseProjectWrapper does nothing.
	/// </summary>
	public int OnActiveProjectCfgChange(IVsHierarchy pIVsHierarchy)
	{
		if (_EnablePerFrameStateUpdate)
		{
			var projects = new List<ProjectWrapper>();
			lock (ProjectsByFullName)
				projects.AddRange(ProjectsByFullName.Values);
			foreach (var project in projects)
				project.OnConfigurationChanged();
		}
		return VSConstants.S_OK;
	}

	/// <summary>
	/// This and the following update callbacks only return S_OK.
	/// </summary>
	public int UpdateSolution_Begin(ref int pfCancelUpdate)
	{
		return VSConstants.S_OK;
	}

	public int UpdateSolution_Cancel()
	{
		return VSConstants.S_OK;
	}

	public int UpdateSolution_Done(int fSucceeded, int fModified, int fCancelCommand)
	{
		return VSConstants.S_OK;
	}

	public int UpdateSolution_StartUpdate(ref int pfCancelUpdate)
	{
		return VSConstants.S_OK;
	}

	/// <summary>
	/// False for an unknown project; otherwise the factory decides from the wrapper's profile,
	/// which may be null.
	/// </summary>
	public bool CanEditProjectSettings(string canonicalName)
	{
		ProjectWrapper wrapper;
		lock (ProjectsByFullName)
		{
			if (!ProjectsByFullName.TryGetValue(canonicalName, out wrapper))
				return false;
		}

		return _ProjectFrontendFactory.HasSettingsFile(wrapper.Profile);
	}

	public CppProjectEngine.Interfaces.IProjectSettingsAccessor GetProjectSettingsAccessor(string canonicalName)
	{
		ProjectWrapper wrapper;
		lock (ProjectsByFullName)
		{
			if (!ProjectsByFullName.TryGetValue(canonicalName, out wrapper) || wrapper == null)
				return null;
		}

		return _ProjectFrontendFactory.CreateSettingsAccessor(wrapper.Profile, wrapper.GetIdeLevelInfo());
	}

	public void SetDebugSessionProject(string name)
	{
		_FrontendProjectName = name;
	}

	/// <summary>
	/// When the factory reports an updated configuration, the project is reattached, a message is
	/// shown and OperationCanceledException is thrown to abort the calling operation.
	/// </summary>
	public void HandleSettingsRequest(object sender, IDEIntelliSenseConfigurationChangeArgs e)
	{
		ProjectWrapper wrapper;
		lock (ProjectsByFullName)
		{
			if (!ProjectsByFullName.TryGetValue(e.GetProjectPath(), out wrapper) || wrapper == null)
				return;
		}

		bool configurationUpdated = false;
		_ProjectFrontendFactory.OnProfileChanged(wrapper.hierarchy, wrapper.Profile, this, (e.Flags & ConfigurationChangeFlags.ProjectWasReloaded) != 0, ref configurationUpdated);

		if (configurationUpdated)
		{
			RefreshProject(wrapper.hierarchy);
			MessageBox.Show("Project settings updated. Please retry the search again.", "Clang IntelliSense", MessageBoxButtons.OK, MessageBoxIcon.Information);
			throw new OperationCanceledException();
		}
	}

	/// <summary>
	/// A wrapper counts as usable with a backend, or whenever it wraps a custom code-sense project.
	/// </summary>
	private static bool IsValidFrontendImplementation(ProjectWrapper impl)
	{
		if (impl.Backend != null)
			return true;
		if (impl is CodeSenseProjectWrapper)
			return true;
		return false;
	}

	/// <summary>
	/// False when no projects are loaded, since the Count check comes first.
	/// </summary>
	public bool AllProjectsHaveBackends()
	{
		lock (ProjectsByFullName)
			return ProjectsByFullName.Count > 0 && ProjectsByFullName.Values.FirstOrDefault(v => !IsValidFrontendImplementation(v)) == null;
	}

	public IClangCodeSenseCompatibleProject[] GetClangProjects()
	{
		lock (ProjectsByFullName)
			return ProjectsByFullName.Values.OfType<CodeSenseProjectWrapper>().Select(p => p.ClangProject).ToArray();
	}

	/// <summary>
	/// Every wrapper not already reattaching is reattached, passing its pending request, or null
	/// where none is pending.
	/// </summary>
	internal void ReportAllProjectFiles()
	{
		List<ProjectEntry> wrappers;
		lock (ProjectsByFullName)
			wrappers = ProjectsByFullName.Values.Select(v => new ProjectEntry(v)).ToList();
		NotifyWorkspaceChanged(wrappers);
	}

	/// <summary>
	/// Reason only feeds the log text in HandleProjectOpening; Profile and Files are reused by the
	/// new wrapper instead of being recomputed, and ForceRebuild makes HandleProjectOpening refresh
	/// the engine.
	/// </summary>
	private class ReattachRequest
	{
		public readonly ReattachReason Reason;
		public CodeSenseProfile Profile;
		public SourceFileSet Files;
		public bool ForceRebuild;

		public ReattachRequest(ReattachReason reason, CodeSenseProfile profile = null, SourceFileSet files = null)
		{
			Reason = reason;
			Profile = profile;
			Files = files;
		}
	}

	/// <summary>
	/// Gives a backend its project path and code database directory; Directory and
	/// CodeDatabaseDirectory return the same value.
	/// </summary>
	private class ProjectFrontend : IProjectRef, CppProjectEngine.Interfaces.ICppProjectFrontend
	{
		private readonly ClangProjectManager _Owner;
		private readonly DocumentPath _ProjectPath;
		private readonly string _CodeDbDirectory;
		private readonly IClangCodeSenseCompatibleProject _AdvancedProject;

		public ProjectFrontend(ClangProjectManager owner, string projectPath, string codeDbDirectory, IClangCodeSenseCompatibleProject advancedProject)
		{
			_Owner = owner;
			_ProjectPath = new DocumentPath(projectPath);
			_CodeDbDirectory = codeDbDirectory;
			_AdvancedProject = advancedProject;
		}

		public DocumentPath Path => _ProjectPath;

		public string FullPath => _ProjectPath.FullPath;

		public string Directory => _CodeDbDirectory;

		public string CodeDatabaseDirectory => _CodeDbDirectory;

		public IClangCodeSenseCompatibleProject AdvancedProject => _AdvancedProject;

		public IProjectFrontend Project => this;

		/// <summary>
		/// Throws when no associated project or settings editor is found; the caller owns the
		/// returned object, and disposing it disposes the editor.
		/// </summary>
		public IEditableCodeSenseProjectSettings GetEditableProjectSettings(bool forWriting)
		{
			IProjectInfo project = AppHost.ActionRunner.SolutionManager.FindAssociatedVisualGDBProject(Path.FullPath);
			if (project == null)
				throw new Exception("Could not find " + Path.ToString());

			var editor = project.OpenSettings(forWriting);
			if (editor == null)
				throw new Exception("Failed to start editing " + Path.ToString());

			return new EditableProjectSettings(editor);
		}

		/// <summary>
		/// Scans the solution's top-level projects for an exact, case-sensitive FullName match;
		/// null when none matches or when reading the references throws.
		/// </summary>
		public string[] GetDependentProjectPaths()
		{
			foreach (global::EnvDTE.Project project in _Owner._AssistDatabase.DTE.Solution.Projects)
			{
				if (project.FullName == Path.FullPath)
				{
					try
					{
						return _Owner._VCAutomation.GetVCProject(_Owner._AssistDatabase.DTE.Solution, project).ReferencedProjectFullPaths;
					}
					catch
					{
						return null;
					}
				}
			}
			return null;
		}

		private class EditableProjectSettings : IEditableCodeSenseProjectSettings, IDisposable
		{
			private IVisualGDBPackageWrapper _Editor;

			public EditableProjectSettings(IVisualGDBPackageWrapper editor)
			{
				_Editor = editor;
			}

			/// <summary>
			/// The flags are added to both CFLAGS and CXXFLAGS unless already present as a
			/// substring, e.g. "-O2" with "-DX" becomes "-O2 -DX", and a second call leaves it
			/// unchanged.
			/// </summary>
			public void AddCodingAssistanceOnlyFlags(string flags)
			{
				var settings = _Editor.ProjectSettings.CodeSense;
				if (string.IsNullOrEmpty(settings.CFLAGS))
					settings.CFLAGS = flags;
				else if (!settings.CFLAGS.Contains(flags))
					settings.CFLAGS += " " + flags;

				if (string.IsNullOrEmpty(settings.CXXFLAGS))
					settings.CXXFLAGS = flags;
				else if (!settings.CXXFLAGS.Contains(flags))
					settings.CXXFLAGS += " " + flags;

				_Editor.ProjectSettings.CodeSense = settings;
			}

			public void Dispose()
			{
                _Editor.Dispose();
			}

			public void EditCodeAnalyzerSettings(EditCodeAnalyzerSettingsHandler handler)
			{
				// Passed by ref so the handler can replace the analyzer settings in place.
				handler(ref _Editor.ProjectSettings.CodeSense.CodeAnalyzerSettings);
			}

			public void EditHeaderDiscoverySettings(Action<HeaderDiscoverySettings> handler)
			{
				// Created on first use so the handler never receives null.
				if (_Editor.ProjectSettings.CodeSense.ExtraSettings.DiscoverySettings == null)
					_Editor.ProjectSettings.CodeSense.ExtraSettings.DiscoverySettings = new HeaderDiscoverySettings();

				handler(_Editor.ProjectSettings.CodeSense.ExtraSettings.DiscoverySettings);
			}
		}
	}

	/// <summary>
	/// Base for both wrapper kinds: holds the file set, profile and backend. UpdateProfile records
	/// PendingReattach, and RegularUpdate later hands it to ReattachProject, which disposes this
	/// wrapper and builds a new one.
	/// </summary>
	private abstract class ProjectWrapper : IClangProjectEntry, IDisposable
	{
		public readonly IVsHierarchy hierarchy;
		private CodeSenseProfile _Profile;
		public readonly string projectPath;
		private readonly ICompilerFlagsCodeSense _Backend;
		protected readonly ClangProjectManager owner;
		private ReattachRequest _PendingReattach;
		public bool isReattaching;
		private int _RecheckRequested;

		public abstract void OnFileRenamed(string oldPath, string newPath);
		public abstract void OnConfigurationChanged();
		public abstract void RefreshAsync();
		internal abstract object GetIdeLevelInfo();

		/// <summary>
		/// Checked under the file-set lock; true for both enabled and disabled entries.
		/// </summary>
		public bool ContainsFile2(string path)
		{
			lock (sourceFiles)
				return sourceFiles.ContainsFile(new DocumentPath(path), out _);
		}

		public virtual void CollectSourceFiles(HashSet<DocumentPath> files)
		{
			foreach (var entry in sourceFiles.EnumerateAllSourceFilesFromAnyThread())
				files.Add(entry.Path);
		}

		public CodeSenseProfile Profile
		{
			get { return _Profile; }
			protected set { _Profile = value; }
		}

		public IEnumerable<SourceFileEntry> SourceFiles => sourceFiles.EnumerateAllSourceFilesFromAnyThread();

		public ICompilerFlagsCodeSense Backend => _Backend;

		public ReattachRequest PendingReattach
		{
			get { return _PendingReattach; }
			protected set { _PendingReattach = value; }
		}

		/// <summary>
		/// Disposes only the backend; subclasses unhook their own events.
		/// </summary>
		public virtual void Dispose()
		{
			owner._Log.Log("Removing project wrapper for " + projectPath);
			Backend?.Dispose();
		}

		protected readonly SourceFileSet sourceFiles = new SourceFileRegistry();

		public ProjectWrapper(ClangProjectManager owner, SourceFileSet files, CodeSenseProfile profile, ICompilerFlagsCodeSense backend, IVsHierarchy hierarchy, string projectPath)
		{
			this.owner = owner;
			sourceFiles = files;
			this.hierarchy = hierarchy;
			Profile = profile;
			_Backend = backend;
			this.projectPath = projectPath;
		}

		/// <summary>
		/// The flag is read and cleared atomically, so each MarkForRecheck causes one recheck.
		/// Otherwise it returns true when a dependency, resolved against the project directory, was
		/// written after Profile.Timestamp, and keeps doing so while Profile is that older profile;
		/// missing files and I/O errors are ignored.
		/// </summary>
		protected bool ShouldRecheck()
		{
			if (Interlocked.Exchange(ref _RecheckRequested, 0) != 0)
			{
				owner._Log.Log("Rechecking configuration for " + projectPath + " due to a refresh request");
				return true;
			}

			if (Profile == null || Profile.DependenciesRelativeToProject == null)
				return false;

			foreach (var dependency in Profile.DependenciesRelativeToProject)
			{
				try
				{
					var fullPath = Path.Combine(Path.GetDirectoryName(projectPath), dependency);
					if (File.Exists(fullPath) && File.GetLastWriteTime(fullPath) > Profile.Timestamp)
					{
						owner._Log.Log("Rechecking configuration for " + projectPath + " due to changed " + fullPath);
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
		/// Decision order: no profile or backend yet becomes StartedSupportingProject with
		/// ForceRebuild; a null new profile becomes StoppedSupportingProject; a different
		/// configuration becomes ConfigurationChanged. These return early and leave Profile
		/// unchanged, since the reattach carries the new profile.
		/// </summary>
		protected void UpdateProfile(CodeSenseProfile newProfile, SourceFileSet files = null)
		{
			if (Profile == null || Backend == null)
			{
				if (newProfile == null)
					return;

				owner._Log.Log(projectPath + " will now use the CppEngine");
				PendingReattach = new ReattachRequest(ReattachReason.StartedSupportingProject, newProfile, files) { ForceRebuild = true };
				return;
			}

			if (newProfile == null)
			{
				owner._Log.Log(projectPath + " will no longer use the CppEngine");
				PendingReattach = new ReattachRequest(ReattachReason.StoppedSupportingProject, null, null);
				return;
			}

			if (newProfile.ConfigurationAndPlatform != Profile.ConfigurationAndPlatform)
			{
				PendingReattach = new ReattachRequest(ReattachReason.ConfigurationChanged, newProfile, files);
				return;
			}

			// The new flags reach the backend at once, even though a reattach is also requested.
			if (!object.Equals(newProfile.DefaultCFLAGS, Profile.DefaultCFLAGS) || !object.Equals(newProfile.DefaultCXXFLAGS, Profile.DefaultCXXFLAGS))
			{
				Backend.ApplyCompilerFlags(newProfile.DefaultCFLAGS, newProfile.DefaultCXXFLAGS);
				PendingReattach = new ReattachRequest(ReattachReason.DefaultCFlagsUpdated, newProfile, files);
			}

			// Each later check that fires replaces the request set above, so the last changed
			// aspect names the reason.
			if (Backend.ApplySettings(newProfile.Settings))
				PendingReattach = new ReattachRequest(ReattachReason.ProjectSettingsUpdated, newProfile, files);

			if (!ArrayComparer.ArraysEqual<string>(newProfile.ExternalSourceSetFiles, Profile.ExternalSourceSetFiles, (IEqualityComparer<string>)null))
				PendingReattach = new ReattachRequest(ReattachReason.ExternalSourcesUpdated, newProfile, files);

			var updates = CodeSenseProfileComparer.ComputePendingFileUpdates(Path.GetDirectoryName(projectPath), Profile, newProfile);
			// Per-file define updates run only when no reattach is pending, whether set in this
			// call or in an earlier call not yet consumed.
			if (updates.Count > 0 && PendingReattach == null)
				AppHost.BeginInvoke(() => Backend.UpdateDefines(updates));

			Profile = newProfile;
		}

		/// <summary>
		/// Read by the next ShouldRecheck, which RefreshAsync calls on the updater thread.
		/// </summary>
		public void MarkForRecheck()
		{
			_RecheckRequested = 1;
		}
	}

	/// <summary>
	/// Used for projects of the VCProjectGuid type. Hierarchy events keep the file set in step with
	/// added, deleted and build-excluded files; the configuration name is fixed at creation, and a
	/// different active configuration triggers a full reattach.
	/// </summary>
	private class HierarchyProjectWrapper : ProjectWrapper, IVsHierarchyEvents
	{
		private readonly string _ConfigurationName;
		private uint _HierarchyEventsCookie;
		private readonly IVsHierarchy _Hierarchy;
		private DteProjectLocator _Locator;
		private bool _PostponedBootstrap;
		public bool reloadQueued;

		public HierarchyProjectWrapper(ClangProjectManager owner, IVsHierarchy hierarchy, DteProjectLocator locator, IVCConfiguration configuration, ICompilerFlagsCodeSense backend, SourceFileSet files, CodeSenseProfile profile, bool postponedBootstrap)
			: base(owner, files, profile, backend, hierarchy, locator.FullName)
		{
			_ConfigurationName = configuration.NameIncludingPlatform;
			_Locator = locator;
			// reloadQueued is never cleared for this wrapper, so TryResolveProjectPath keeps
			// reporting a postponed project as resolvable while its backend is null.
			_PostponedBootstrap = reloadQueued = postponedBootstrap;
			// The cookie is released in Dispose.
			hierarchy.AdviseHierarchyEvents(this, out _HierarchyEventsCookie);
			_Hierarchy = hierarchy;

			// Registered only when the profile asks for it; a property change just marks the
			// project for a recheck.
			if ((Profile?.AttachToMSBuildProperties ?? false) && configuration != null)
				configuration.TryRegisterPropertyChangeHandler(new EventHandler(OnMSBuildPropertyChanged));
		}

		public override void Dispose()
		{
			// Before the backend is disposed, each project item whose buffer is an
			// IDebugSessionSink gets ToolWindowMarker.Instance as its Extensions; EnsureNotNull
			// covers a null backend.
			foreach (var tree in (Backend?.ProjectItems).EnsureNotNull())
			{
				var node = ((tree as EditorContext)?.Document as SourceFile)?.Buffer as IDebugSessionSink;
				if (node != null)
					node.Extensions = ToolWindowMarker.Instance;
			}

			base.Dispose();

			if (_HierarchyEventsCookie != 0)
			{
				_Hierarchy.UnadviseHierarchyEvents(_HierarchyEventsCookie);
				_HierarchyEventsCookie = 0;
			}
		}

		internal override object GetIdeLevelInfo()
		{
			return null;
		}

		/// <summary>
		/// Decided by extension alone: renaming to a non-source extension only removes the file,
		/// and renaming from one only adds it.
		/// </summary>
		public override void OnFileRenamed(string oldPath, string newPath)
		{
			bool oldIsSource = owner._AssistDatabase.IsSourceFileExtension(Path.GetExtension(oldPath));
			bool newIsSource = owner._AssistDatabase.IsSourceFileExtension(Path.GetExtension(newPath));
			if (oldIsSource)
				RemoveSourceFile(oldPath);
			if (newIsSource)
				AddSourceFile(newPath);
		}

		/// <summary>
		/// A file already present is logged and ignored, with no backend update or notification;
		/// new files are added as enabled.
		/// </summary>
		private void AddSourceFile(string path)
		{
			lock (sourceFiles)
			{
				if (sourceFiles.ContainsFile(new DocumentPath(path), out _))
				{
					owner._Log.Log(path + " already belongs to " + projectPath, Constants.Warning);
					return;
				}

				owner._Log.Log(path + " added to " + projectPath);
				sourceFiles.AddFile(new DocumentPath(path), true);
			}

			Backend?.SetFileFlag(path, true);
			owner.NotifyWorkspaceChanged(null);
		}

		/// <summary>
		/// A path not in the set is logged and nothing else changes.
		/// </summary>
		private void RemoveSourceFile(string path)
		{
			lock (sourceFiles)
			{
				if (!sourceFiles.RemoveFile(new DocumentPath(path)))
				{
					owner._Log.Log("removed " + path + " does not belong to " + projectPath, Constants.Warning);
					return;
				}

				owner._Log.Log(path + " removed from to " + projectPath);
			}

			Backend?.ClearFileState(path);
			owner.NotifyWorkspaceChanged(null);
		}

		public int OnInvalidateIcon(IntPtr hicon)
		{
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Any item invalidation is treated as a possible configuration change.
		/// </summary>
		public int OnInvalidateItems(uint itemidParent)
		{
			OnConfigurationChanged();
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Reattaches only when the active configuration's canonical name is read successfully, is
		/// non-empty and differs from the stored one; any failed call does nothing.
		/// </summary>
		public override void OnConfigurationChanged()
		{
			IVsProjectCfg[] activeConfig = new IVsProjectCfg[1];
			string canonicalName;
			if (ErrorHandler.Succeeded(owner._SolutionBuildManager.FindActiveProjectCfg(IntPtr.Zero, IntPtr.Zero, _Hierarchy, activeConfig)) && activeConfig[0] != null
				&& ErrorHandler.Succeeded(activeConfig[0].get_CanonicalName(out canonicalName)) && !string.IsNullOrEmpty(canonicalName) && canonicalName != _ConfigurationName)
			{
				owner._Log.Log(projectPath + " configuration changed from " + _ConfigurationName + " to " + canonicalName);
				owner.RefreshWrapper(this);
			}
		}

		/// <summary>
		/// Null unless the item is a physical file whose canonical name can be read; a COMException
		/// leaves typeGuid empty, which also yields null.
		/// </summary>
		private string GetFilePath(uint itemId)
		{
			Guid typeGuid = Guid.Empty;
			int hr = 0;
			try
			{
				hr = _Hierarchy.GetGuidProperty(itemId, (int)__VSHPROPID.VSHPROPID_TypeGuid, out typeGuid);
			}
			catch (COMException)
			{
			}

			if (ErrorHandler.Failed(hr) || VSConstants.GUID_ItemType_PhysicalFile != typeGuid)
				return null;

			string path;
			hr = _Hierarchy.GetCanonicalName(itemId, out path);
			if (!ErrorHandler.Failed(hr))
				return path;
			return null;
		}

		/// <summary>
		/// Only files with a source extension are tracked on add and delete.
		/// </summary>
		public int OnItemAdded(uint itemidParent, uint itemidSiblingPrev, uint itemidAdded)
		{
			var path = GetFilePath(itemidAdded);
			if (path == null || !owner._AssistDatabase.IsSourceFileExtension(Path.GetExtension(path)))
				return VSConstants.S_OK;

			AddSourceFile(path);
			return VSConstants.S_OK;
		}

		public int OnItemDeleted(uint itemid)
		{
			var path = GetFilePath(itemid);
			if (path == null || !owner._AssistDatabase.IsSourceFileExtension(Path.GetExtension(path)))
				return VSConstants.S_OK;

			RemoveSourceFile(path);
			return VSConstants.S_OK;
		}

		public int OnItemsAppended(uint itemidParent)
		{
			return VSConstants.S_OK;
		}

		private static string DescribeBuildState(bool includedInBuild)
		{
			if (!includedInBuild)
				return "excluded from build";
			return "included in build";
		}

		public int OnPropertyChanged(uint itemid, int propid, uint flags)
		{
			if (propid == OverlayIconIndexPropertyId)
			{
				var path = GetFilePath(itemid);
				if (path != null && owner._AssistDatabase.IsSourceFileExtension(Path.GetExtension(path)))
				{
					// A file the VC project cannot find is treated as excluded from the build.
					bool includedInBuild = !(_Locator.GetVcProject().TryGetFileByName(path)?.IsExcludedFromBuild(_ConfigurationName) ?? true);
					lock (sourceFiles)
					{
						bool wasIncluded;
						// An unregistered file is logged and then added with its current state; a
						// registered file whose state did not change returns early.
						if (!sourceFiles.ContainsFile(new DocumentPath(path), out wasIncluded))
							owner._Log.Log("OnPropertyChanged(): " + path + " does not belong to " + projectPath, Constants.Warning);
						else if (wasIncluded == includedInBuild)
							return VSConstants.S_OK;

						sourceFiles.AddFile(new DocumentPath(path), includedInBuild);
						Backend?.SetFileFlag(path, includedInBuild);
					}

					owner._Log.Log(path + " is now " + DescribeBuildState(includedInBuild) + " in " + projectPath);
					owner.NotifyWorkspaceChanged(null);
				}
			}
			return VSConstants.S_OK;
		}

		/// <summary>
		/// The first call after a postponed bootstrap always rebuilds the profile; later calls
		/// rebuild only when ShouldRecheck says so. UpdateProfile then decides between in-place
		/// updates and a reattach.
		/// </summary>
		public override void RefreshAsync()
		{
			if (_PostponedBootstrap)
			{
				owner._Log.Log("Starting background initialization for " + projectPath + "...");
				_PostponedBootstrap = false;
			}
			else if (!ShouldRecheck())
				return;

			var selection = owner._ProjectFrontendFactory.CreateSelection(Project, _ConfigurationName, owner._AssistDatabase);
			var profile = owner._ProjectFrontendFactory.BuildCodeSenseProfile(selection, owner._AssistDatabase);
			UpdateProfile(profile, null);

			if (reloadQueued)
				owner._Log.Log("Background initialization for " + projectPath + "completed. Queueing project reload.");
		}

		/// <summary>
		/// Fetched from the locator on every access.
		/// </summary>
		public global::EnvDTE.Project Project => _Locator.GetDteProject();

		private void OnMSBuildPropertyChanged(object sender, EventArgs e)
		{
			MarkForRecheck();
		}
	}

	/// <summary>
	/// Used for custom project hosts; the project reports changes through
	/// CodingAssistanceConfigurationChanged, and RefreshAsync asks it to check for them.
	/// </summary>
	private class CodeSenseProjectWrapper : ProjectWrapper
	{
		public readonly IClangCodeSenseCompatibleProject ClangProject;

		public CodeSenseProjectWrapper(ClangProjectManager owner, IVsHierarchy hierarchy, IClangCodeSenseCompatibleProject project, string fullName, ICompilerFlagsCodeSense backend, SourceFileSet files, CodeSenseProfile profile)
			: base(owner, files, profile, backend, hierarchy, fullName)
		{
			ClangProject = project;
			project.CodingAssistanceConfigurationChanged += OnCodingAssistanceConfigurationChanged;
		}

		public override void CollectSourceFiles(HashSet<DocumentPath> files)
		{
			// Asks the project for its full file set instead of using the registered set.
			foreach (var entry in (ClangProject.GetAllSourceFiles(true)?.EnumerateAllSourceFilesFromAnyThread()).EnsureNotNull())
				files.Add(entry.Path);
		}

		internal override object GetIdeLevelInfo()
		{
			return ClangProject.TryCollectIDELevelInfo();
		}

		/// <summary>
		/// A null profile is ignored. File lists are compared case-insensitively; more than 10
		/// added plus removed files request a reattach, otherwise changes are applied in place,
		/// e.g. 7 added and 4 removed (11) reattach, while 6 and 4 (10) do not.
		/// </summary>
		private void OnCodingAssistanceConfigurationChanged(object sender, ConfigurationInvalidatedProjectArgs args)
		{
			if (args.Profile == null)
				return;

			if (args.AllFiles != null)
			{
				string[] addedFiles, removedFiles;
				lock (sourceFiles)
				{
					var oldFiles = sourceFiles.EnumerateAllSourceFilesFromAnyThread().Select(f => f.Path.FullPath).ToArray();
					var newFiles = args.AllFiles.EnumerateAllSourceFilesFromAnyThread().Select(f => f.Path.FullPath).ToArray();
					addedFiles = newFiles.Except(oldFiles, StringComparer.OrdinalIgnoreCase).ToArray();
					removedFiles = oldFiles.Except(newFiles, StringComparer.OrdinalIgnoreCase).ToArray();
				}

				if (addedFiles.Length + removedFiles.Length > 10)
				{
					PendingReattach = new ReattachRequest(ReattachReason.TooManyFilesChanged, args.Profile, args.AllFiles)
					{
						ForceRebuild = args.ActionForPreviouslyOpenedFiles != ExistingFileReattachingMode.Never
					};
				}
				else
				{
					foreach (var file in removedFiles)
					{
						lock (sourceFiles)
							sourceFiles.RemoveFile(new DocumentPath(file));
						Backend?.ClearFileState(file);
					}

					foreach (var file in addedFiles)
					{
						lock (sourceFiles)
						{
							// The set entry takes its build inclusion from the new file set, while
							// the backend is told true for every added file.
							args.AllFiles.ContainsFile(new DocumentPath(file), out var includedInBuild);
							sourceFiles.AddFile(new DocumentPath(file), includedInBuild);
						}
						Backend?.SetFileFlag(file, true);
					}

					bool needsEngineRefresh = false;
					// The engine is refreshed when the mode is Always, or when files changed and
					// the mode is WhenSourceFilesChanged.
					if (args.ActionForPreviouslyOpenedFiles == ExistingFileReattachingMode.Always ||
						removedFiles.Length + addedFiles.Length > 0 && args.ActionForPreviouslyOpenedFiles == ExistingFileReattachingMode.WhenSourceFilesChanged)
						needsEngineRefresh = true;

					if (needsEngineRefresh || args.ReparseOpenFiles)
					{
						AppHost.BeginInvoke(() =>
						{
							if (needsEngineRefresh)
								owner._AssistDatabase.InnerService.RefreshEngine();
							if (args.ReparseOpenFiles)
								Backend?.RefreshProject();
						});
					}
				}
			}

			// Skipped while a reattach is pending, since the reattach brings the new profile with
			// it.
			if (PendingReattach == null)
				UpdateProfile(args.Profile, null);
		}

		public override void OnConfigurationChanged()
		{
		}

		/// <summary>
		/// The wrapper owns the custom project: it unhooks, disposes the project, then lets the
		/// base dispose the backend.
		/// </summary>
		public override void Dispose()
		{
			ClangProject.CodingAssistanceConfigurationChanged -= OnCodingAssistanceConfigurationChanged;
            ClangProject.Dispose();
			base.Dispose();
		}

		public override void OnFileRenamed(string oldPath, string newPath)
		{
		}

		/// <summary>
		/// No checks run while a reattach is pending, so a recheck mark stays unconsumed until
		/// then.
		/// </summary>
		public override void RefreshAsync()
		{
			if (PendingReattach == null)
				ClangProject.CheckForChanges(ShouldRecheck());
		}
	}

	/// <summary>
	/// Pairs a wrapper with the reattach request it held when the entry was built; later changes to
	/// the wrapper do not affect the entry.
	/// </summary>
	private struct ProjectEntry
	{
		public ProjectWrapper Wrapper;
		public ReattachRequest Request;

		public ProjectEntry(ProjectWrapper wrapper)
		{
			Wrapper = wrapper;
			Request = wrapper.PendingReattach;
		}
	}

	/// <summary>
	/// Only used to label the reattach in the log.
	/// </summary>
	private enum ReattachReason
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
	/// Public view of a wrapper; ContainsFile2 checks the registered file set, and
	/// CollectSourceFiles adds the wrapper's files to the given set.
	/// </summary>
	public interface IClangProjectEntry
	{
		ICompilerFlagsCodeSense Backend { get; }
		bool ContainsFile2(string path);
		void CollectSourceFiles(HashSet<DocumentPath> files);
	}
}
