/*
 * Tracks the C and C++ projects of the open Visual Studio solution and keeps one wrapper per
 * project, keyed by project file path, each optionally holding a code-sense engine built from a
 * profile of compiler settings. Solution and hierarchy events attach, detach and re-attach
 * wrappers. A polling loop that ends on stopEvent calls RecheckConfiguration on each wrapper and
 * queues a reattach for any wrapper whose ApplyProfile or change handler set ReattachInfo. A
 * reattach detaches the old wrapper, keeps its engine's project list, and rebuilds the wrapper
 * with that list. The projects dictionary is shared with that loop and other callers, so accesses
 * to it are taken under lock(projects), and lookups such as GetEngineForFile remember the last
 * chosen project as active.
 */
using CppLanguageService;
using CppProjectEngine.Interfaces;
using CppProjectEngine.Settings;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using MeldeTia.Tools;
using ZalmeZa.Documents;
using GalleRio;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal class ClangProjectManager : IDisposable, IVsUpdateSolutionEvents, CppProjectEngine.Interfaces.IMultiProjectInformationProvider
{
	/// <summary>
	/// Project type GUID compared with each hierarchy's type GUID to choose the VC wrapper path;
	/// other hierarchies are attached only if they implement IClangCodeSenseCompatibleProjectHost.
	/// </summary>
	private static readonly Guid VcProjectTypeGuid = new Guid("8bc9ceb8-8b4a-11d0-8d11-00a0c91bc942");

	private readonly ActivityLog log;

	private readonly CppLanguageServiceObject languageService;

	private readonly DTE dte;

	private readonly IProjectArgumentExtractor argumentExtractor;

	private readonly ProjectLookup projectLookup;

	private readonly CodeDbEngineFactory engineFactory;

	private readonly IVsSolution solution;

	private readonly IVsSolutionBuildManager buildManager;

	private readonly ProjectItemsEvents projectItemsEvents;

	/// <summary>
	/// When false, AttachExistingProjects and OnActiveProjectCfgChange do nothing.
	/// </summary>
	private readonly bool enabled;

	/// <summary>
	/// Set by Dispose; UpdateCompilerFlagsLoop waits on it with a one-second timeout, so setting it
	/// ends the loop at its next wait.
	/// </summary>
	private readonly ManualResetEvent stopEvent;

	private readonly System.Threading.Thread workerThread;

	public const string VisualGdbFolderName = ".visualgdb";

	/// <summary>
	/// Cookie from advising build manager update events; zero means not advised, and Dispose
	/// unadvises only when it is nonzero.
	/// </summary>
	private uint updateEventsCookie;

	/// <summary>
	/// Key is the project file path from GetMkDocument, matched on detach by the DTE project's
	/// FullName; values own their engines and are disposed when removed.
	/// </summary>
	private readonly Dictionary<string, ProjectWrapperBase> projects;

	/// <summary>
	/// Last project picked by GetEngineForFile or GetProjectWrapper; GetActiveEngine falls back to
	/// it when more than one project is attached.
	/// </summary>
	private string activeProjectPath;

	/// <summary>
	/// VC hierarchies whose active configuration could not be found at open time; only the keys are
	/// used, and OnAfterOpenSolution retries them and then clears the set.
	/// </summary>
	private Dictionary<IVsHierarchy, bool> pendingProjects;

	/// <summary>
	/// Last value forwarded by HasProjectsAttached, so repeated sets with the same value are not
	/// forwarded again.
	/// </summary>
	private bool hasProjects;

	/// <summary>
	/// Set through SetDebugSessionProject; GetEngineForFile uses it as a last resort when no
	/// project lists the file.
	/// </summary>
	private string debugSessionProject;

	private string solutionPath;

	public event EventHandler SolutionClosed;

	public event EventHandler ProjectsChanged;

	/// <summary>
	/// Write-only property: the inner service is called only on a real change, and the stored flag
	/// is updated after that call, so if the call throws the old value stays and the next set
	/// retries.
	/// </summary>
	private bool HasProjectsAttached
	{
		set
		{
			if (hasProjects == value)
			{
				return;
			}
			languageService.InnerService.s5(value, SolutionPath);
			hasProjects = value;
		}
	}

	public string SolutionPath
	{
		get
		{
			// Lazily queried from the solution and cached; OnSolutionClosed resets it to null and
			// OnAfterOpenSolution sets it, so a failed query just leaves null for a later retry.
			if (solutionPath == null && solution != null)
			{
				try
				{
					solution.GetSolutionInfo(out var _, out solutionPath, out var _);
				}
				catch
				{
				}
			}
			return solutionPath;
		}
		private set
		{
			solutionPath = value;
		}
	}

	/// <summary>
	/// True if any attached project's profile is of the KernelRelease special type; projects
	/// without a profile are skipped by the null-conditional.
	/// </summary>
	public bool HasKernelReleaseProjects
	{
		get
		{
			lock (projects)
			{
				foreach (KeyValuePair<string, ProjectWrapperBase> item in projects)
				{
					if (item.Value.Profile?.Type == CodeSenseProfile.SpecialProjectType.KernelRelease)
					{
						return true;
					}
				}
			}
			return false;
		}
	}

	/// <summary>
	/// Attaches projects that are already in the solution; each hierarchy goes through
	/// OnAfterOpenProject, which also raises ProjectsChanged.
	/// </summary>
	public void AttachExistingProjects()
	{
		if (!enabled)
		{
			return;
		}
		IVsSolution obj = (IVsSolution)new ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)dte).GetService(typeof(SVsSolution));
		// Copied into a local because GetProjectEnum takes the GUID by ref.
		Guid rguidPersistenceSlot = VcProjectTypeGuid;
		IEnumHierarchies ppenum;
		if (ErrorHandler.Succeeded(obj.GetProjectEnum(1u, ref rguidPersistenceSlot, out ppenum)) && ppenum != null)
		{
			IVsHierarchy[] array = new IVsHierarchy[1];
			uint pceltFetched;
			// Pulls one hierarchy per call and stops on failure, on fewer than one fetched item,
			// or on a null slot.
			while (ErrorHandler.Succeeded(ppenum.Next(1u, array, out pceltFetched)) && pceltFetched == 1 && array[0] != null)
			{
				OnAfterOpenProject(array[0], false);
			}
		}
	}

	/// <summary>
	/// Each pass snapshots the wrappers under the lock, lets each recheck outside it, then collects
	/// wrappers whose ReattachInfo got set and hands them to NotifyProjectsChanged for rebuilding.
	/// Exceptions are logged per pass, so the loop keeps running until stopEvent is set.
	/// </summary>
	private void UpdateCompilerFlagsLoop()
	{
		while (!stopEvent.WaitOne(1000, false))
		{
			try
			{
				List<ProjectWrapperBase> list;
				lock (projects)
				{
					// Copied under the lock so that RecheckConfiguration, which may read files and
					// build profiles, runs without holding the projects lock.
					list = projects.Values.ToList();
				}
				foreach (ProjectWrapperBase item in list)
				{
					item.RecheckConfiguration();
				}
				// PendingReattach captures ReattachInfo at this moment; a wrapper whose recheck
				// found no structural change has null and is dropped.
				List<PendingReattach> list2 = (from a in list.Select((ProjectWrapperBase z) => new PendingReattach(z))
					where a.reattachInfo != null
					select a).ToList();
				if (list2.Count > 0)
				{
					NotifyProjectsChanged(list2);
				}
			}
			catch (Exception fault)
			{
				log.c_2(fault, "while trying to update compiler flags for a project");
			}
		}
	}

	/// <summary>
	/// Handles a DTE rename; only physical files are passed on, and the owning wrapper receives the
	/// old path rebuilt from the new file's directory and the old name. Example: renaming C:\P\a.c
	/// to b.c gives old C:\P\a.c and new C:\P\b.c.
	/// </summary>
	private void OnItemRenamed(ProjectItem item, string oldName)
	{
		try
		{
			// Kind is a braced GUID string; the braces are trimmed and case is ignored because
			// Guid.ToString yields the lowercase form without braces.
			if (StringComparer.InvariantCultureIgnoreCase.Compare(item.Kind.Trim(new char[2]
			{
				'{',
				'}'
			}), VSConstants.GUID_ItemType_PhysicalFile.ToString()) != 0)
			{
				return;
			}
			ProjectWrapperBase value;
			lock (projects)
			{
				projects.TryGetValue(item.ContainingProject.FullName, out value);
			}
			if (value != null)
			{
				string text = item.get_FileNames(0);
				value.OnSourceFileRenamed(Path.Combine(Path.GetDirectoryName(text), oldName), text);
			}
			// Raised even when the project is not tracked here.
			NotifyProjectsChanged(null);
		}
		catch (Exception fault)
		{
			log.c_2(fault, "while handling ItemRenamed event");
		}
	}

	/// <summary>
	/// Builds a wrapper for a .vcproj or .vcxproj from its active configuration. Returns null for
	/// other extensions, when the configuration name is unavailable or not among the project's
	/// configurations, and when the active configuration is not yet known, which also queues the
	/// hierarchy in pendingProjects. Otherwise it returns a HierarchyProjectWrapper that has an
	/// engine only if a profile was built and the factory produced one.
	/// </summary>
	private ProjectWrapperBase CreateVcProjectWrapper(IVsHierarchy heir, string name)
	{
		string text = Path.GetExtension(name).ToLower();
		if (text != ".vcproj" && text != ".vcxproj")
		{
			return null;
		}
		IVsProjectCfg[] array = new IVsProjectCfg[1];
		if (ErrorHandler.Failed(buildManager.FindActiveProjectCfg(IntPtr.Zero, IntPtr.Zero, heir, array)) || array[0] == null)
		{
			lock (pendingProjects)
			{
				pendingProjects[heir] = true;
			}
			return null;
		}
		if (ErrorHandler.Failed(array[0].get_CanonicalName(out string item)) || string.IsNullOrEmpty(item))
		{
			return null;
		}
		// Throws if the root automation object is not a DTE Project; TryAttachProject catches and
		// logs this.
		heir.GetProperty(VSConstants.VSITEMID_ROOT, -2027, out var pvar);
		if (!(pvar is Project project))
		{
			throw new Exception("Automation object for " + name + " is of an unexpected type");
		}
		IVCProject iVCProject = projectLookup.ResolveProject(dte.Solution, project);
		// The canonical name, for example "Debug|Win32", is matched against NameIncludingPlatform.
		IVCConfiguration iVCConfiguration = iVCProject.Configurations.FirstOrDefault((IVCConfiguration a) => a.NameIncludingPlatform == item);
		if (iVCConfiguration == null)
		{
			return null;
		}
		SourceFileSet uf = new LocalSourceFileCollection();
		// Every file with a supported extension is tracked, but it is marked as built only if it
		// has a source extension and is not excluded from build in this configuration, so headers
		// are tracked without being marked as built.
		foreach (IProjectFile allFileObject in iVCProject.AllFileObjects)
		{
			string fullPath = allFileObject.FullPath;
			string extension = Path.GetExtension(fullPath);
			if (languageService.IsSupportedFileExtension(extension))
			{
				uf.AddFile(new DocumentPath(fullPath), !allFileObject.IsExcludedFromBuild(item) && languageService.IsSourceFileExtension(extension));
			}
		}
		log.a_2($"{name}: found {((LocalSourceFiles)uf).Count} source files");
		VcProjectLocator locator = new VcProjectLocator(projectLookup, solution, project);
		CodeSenseProfile cp = argumentExtractor.BuildProfileForSupportedCppProject(project, iVCConfiguration.NameIncludingPlatform, languageService);
		if (cp != null)
		{
			try
			{
				// Both macros are expanded in one call joined by '|' and split back apart; TryGet
				// covers a missing element.
				string[] array2 = (iVCConfiguration.ExpandMacros("$(DravidorCodeDBDirectoryBase)|$(DravidorCodeDBDirectory)") ?? "").Split('|');
				string text2 = array2.TryGet(0);
				string text3 = array2.TryGet(1);
				string local2;
				// Precedence: an explicit code DB directory wins, else a base directory gets the
				// CodeDB folder and project name appended, else a default under the solution
				// directory is used. Relative values are resolved against the project file's
				// directory.
				if (!string.IsNullOrEmpty(text3))
				{
					if (!Path.IsPathRooted(text3))
					{
						text3 = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(name), text3));
					}
					local2 = text3;
				}
				else if (string.IsNullOrEmpty(text2))
				{
					// Example: solution C:\S\App.sln, folder name CodeDB, project Foo and
					// configuration Debug|Win32 give C:\S, then the fixed dot-folder, then
					// CodeDB\Foo-Debug-Win32, with '|' replaced since it cannot appear in a path.
					// With no solution file the project's directory is used.
					local2 = Path.GetDirectoryName(string.IsNullOrEmpty(dte.Solution.FullName) ? name : dte.Solution.FullName).TrimEnd('\\') + "\\.visualgdb\\" + languageService.Settings.Indexing.Other.CodeDBFolderName + "\\" + iVCProject.Name + "-" + iVCConfiguration.NameIncludingPlatform.Replace('|', '-');
				}
				else
				{
					if (!Path.IsPathRooted(text2))
					{
						text2 = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(name), text2));
					}
					// Example: base "db" for project C:\P\Foo.vcxproj resolves to C:\P\db and
					// gives C:\P\db\CodeDB\Foo; the configuration is not part of this name.
					local2 = $"{text2.TrimEnd('\\')}\\{languageService.Settings.Indexing.Other.CodeDBFolderName}\\{iVCProject.Name}";
				}
				ProjectFrontend frontend = new ProjectFrontend(languageService, name, local2, null);
				ICodeSenseSettingsStore engine = engineFactory.CreateCodeSense(frontend, uf, cp);
				if (engine != null)
				{
					// A null engine or a caught exception falls through to an engine-less wrapper,
					// so the project is still tracked for file lookups.
					return new HierarchyProjectWrapper(this, heir, locator, iVCConfiguration, engine, uf, cp);
				}
			}
			catch (Exception fault)
			{
				log.c_2(fault, "while trying to create a project back-end for " + name);
			}
		}
		else
		{
			log.a_2("Clang IntelliSense not enabled for " + name);
		}
		return new HierarchyProjectWrapper(this, heir, locator, iVCConfiguration, null, uf, null);
	}

	/// <summary>
	/// Replaces any wrapper for the same path, disposing the old one first, then builds a VC or
	/// custom-project wrapper. reparseFilesToRestore is the list saved by DetachProject and goes to
	/// the new engine; reason can carry a prebuilt profile and file set and can ask for an engine
	/// restart. Returns false for unrelated hierarchies, when no wrapper is built, or on any
	/// exception.
	/// </summary>
	private bool TryAttachProject(IVsHierarchy proj, List<string> reparseFilesToRestore = null, ReattachInfo reason = null)
	{
		try
		{
			proj.GetGuidProperty(VSConstants.VSITEMID_ROOT, -1004, out var pguid);
			if (!(pguid == VcProjectTypeGuid) && !(proj is IClangCodeSenseCompatibleProjectHost))
			{
				return false;
			}
			ProjectWrapperBase wrapper = null;
			ErrorHandler.ThrowOnFailure(((IVsProject)proj).GetMkDocument(VSConstants.VSITEMID_ROOT, out var pbstrMkDocument));
			ProjectWrapperBase value;
			bool flag2;
			lock (projects)
			{
				projects.TryGetValue(pbstrMkDocument, out value);
				projects.Remove(pbstrMkDocument);
				// Records whether other projects remain, so a failed rebuild still reports the
				// correct attached state.
				flag2 = projects.Count > 0;
			}
			// Disposed outside the lock, since disposal logs and disposes the engine.
			value?.Dispose();
			string empty = "";
			if (reason != null)
			{
				empty = $" (reattach reason: {reason.reason})";
			}
			using (log.b_2("Wrapping " + pbstrMkDocument + empty))
			{
				if (pguid == VcProjectTypeGuid)
				{
					wrapper = CreateVcProjectWrapper(proj, pbstrMkDocument);
				}
				else
				{
					IClangCodeSenseCompatibleProject project = (proj as IClangCodeSenseCompatibleProjectHost)?.Project;
					if (project != null)
					{
						project.Initialize(languageService.GetCFLAGSFilters(), languageService.InnerService.j2);
						// On a reattach, the profile and file set computed by change detection are
						// reused instead of asking the project again.
						CodeSenseProfile codeSenseProfile = reason?.profile ?? project.BuildInitialCodeSenseProfile();
						SourceFileSet sourceFiles = reason?.sourceFiles ?? project.GetAllSourceFiles();
						ICodeSenseSettingsStore engine = null;
						if (codeSenseProfile != null)
						{
							string solutionFile = dte.Solution.FullName;
							// An unsaved solution has an empty FullName, so the project file's
							// directory is used to place the code database.
							if (solutionFile == "")
							{
								solutionFile = pbstrMkDocument;
							}
							ProjectFrontend codeSenseDatabaseProject = new ProjectFrontend(languageService, pbstrMkDocument, project.GetCodeDatabaseDirectory(Path.GetDirectoryName(solutionFile), languageService.Settings.Indexing.Other.CodeDBFolderName), project);
							engine = engineFactory.CreateCodeSense(codeSenseDatabaseProject, sourceFiles, codeSenseProfile);
						}
						wrapper = new ClangProjectWrapper(this, proj, project, pbstrMkDocument, engine, sourceFiles, codeSenseProfile);
					}
				}
			}
			if (wrapper == null)
			{
				// Without a wrapper the project is not tracked, and the attached flag reflects
				// only the remaining projects.
				HasProjectsAttached = flag2;
				return false;
			}
			lock (projects)
			{
				projects[pbstrMkDocument] = wrapper;
			}
			HasProjectsAttached = true;
			// Restores the project list taken from the previous engine; it is null on a first
			// attach.
			wrapper.Engine?.SetProjectList(reparseFilesToRestore);
			if (reason != null && reason.restartEngine)
			{
				languageService.InnerService.i1();
			}
			return true;
		}
		catch (Exception fault)
		{
			log.c_2(fault, "while trying to extract project compiler arguments");
			return false;
		}
	}

	/// <summary>
	/// Projects whose file set contains the path are candidates; a path containing "://" can also
	/// match through an engine's HasProject when no project lists it. One candidate wins outright,
	/// several are split by whether they have an engine and MultipleMatchMode picks the kind, and
	/// with none the debug session project is used. matches and details are optional diagnostic
	/// outputs.
	/// </summary>
	public ICodeSenseSettingsStore GetEngineForFile(string path, List<KeyValuePair<string, ICodeSenseSettingsStore>> matches = null, StringBuilder details = null)
	{
		lock (projects)
		{
			List<ProjectWrapperBase> list = new List<ProjectWrapperBase>();
			bool flag = path.Contains("://");
			ProjectWrapperBase urlMatch = null;
			foreach (KeyValuePair<string, ProjectWrapperBase> item in projects)
			{
				if (item.Value.ContainsSourceFile(path))
				{
					list.Add(item.Value);
					matches?.Add(new KeyValuePair<string, ICodeSenseSettingsStore>(item.Key, item.Value.Engine));
				}
				else if (flag && (item.Value.Engine?.HasProject(path) ?? false))
				{
					// The last URL match seen wins, and it is used only when no project lists the
					// path.
					urlMatch = item.Value;
				}
			}
			if (list.Count == 0 && flag && urlMatch != null)
			{
				details?.Append("matched by URL");
				return urlMatch.Engine;
			}
			if (list.Count == 1)
			{
				details?.Append($"matched uniquely out of {projects.Count}");
				// Only file-set matches update the active project; URL and debug-session matches
				// leave it unchanged.
				activeProjectPath = list[0].projectPath;
				return list[0].Engine;
			}
			if (list.Count > 0)
			{
				ProjectWrapperBase withEngine = null;
				ProjectWrapperBase withoutEngine = null;
				// When several candidates share a kind, the last in dictionary order is kept.
				// Example: A and C with engines and B without give withEngine C and withoutEngine
				// B.
				foreach (ProjectWrapperBase item2 in list)
				{
					if (item2.Engine != null)
					{
						withEngine = item2;
					}
					else
					{
						withoutEngine = item2;
					}
				}
				ProjectWrapperBase chosen;
				if (withEngine != null && withoutEngine != null)
				{
					// PreferSourceFileProjects picks the candidate with an engine; any other mode
					// picks the one without.
					chosen = ((languageService.Settings.Other.MultipleMatchMode != CppLanguageServiceSettings.MultipleMatchMode.PreferSourceFileProjects) ? withoutEngine : withEngine);
				}
				else
				{
					chosen = withEngine ?? withoutEngine;
				}
				activeProjectPath = chosen.projectPath;
				details?.Append($"priority-matched out of {list.Count} matches");
				return chosen.Engine;
			}
			if (debugSessionProject != null && projects.TryGetValue(debugSessionProject, out var value3))
			{
				details?.Append("fallback-matched by debug session");
				return value3.Engine;
			}
			return null;
		}
	}

	/// <summary>
	/// Teardown order: stop the polling loop so it cannot touch wrappers being disposed, stop
	/// receiving build manager events, then dispose every wrapper.
	/// </summary>
	public void Dispose()
	{
		stopEvent.Set();
		// Waits at most one second for the loop to exit.
		if (!workerThread.Join(1000))
		{
			try
			{
				workerThread.Abort();
			}
			catch
			{
			}
		}
		if (updateEventsCookie != 0)
		{
			buildManager.UnadviseUpdateSolutionEvents(updateEventsCookie);
			updateEventsCookie = 0u;
		}
		DetachAllProjects();
	}

	/// <summary>
	/// SolutionClosed is raised after the wrappers are disposed, and SolutionPath is cleared last,
	/// so handlers of that event still see the old path.
	/// </summary>
	private void OnSolutionClosed()
	{
		DetachAllProjects();
		lock (pendingProjects)
		{
			if (pendingProjects.Count > 0)
			{
				DiagnosticLog.a(log, $"Found {pendingProjects.Count} pending projects while closing solution");
			}
			pendingProjects.Clear();
		}
		SolutionClosed?.Invoke(this, EventArgs.Empty);
		SolutionPath = null;
	}

	/// <summary>
	/// Empties the dictionary under the lock and disposes outside it, then reports no projects
	/// attached and raises ProjectsChanged.
	/// </summary>
	private void DetachAllProjects()
	{
		List<ProjectWrapperBase> list;
		lock (projects)
		{
			list = projects.Values.ToList();
			projects.Clear();
		}
		foreach (ProjectWrapperBase item in list)
		{
			item.Dispose();
		}
		HasProjectsAttached = false;
		NotifyProjectsChanged(null);
	}

	/// <summary>
	/// added is not used; opening and adding a project follow the same path.
	/// </summary>
	private void OnAfterOpenProject(IVsHierarchy proj, bool added)
	{
		TryAttachProject(proj, null, null);
		NotifyProjectsChanged(null);
	}

	/// <summary>
	/// Retries VC projects whose active configuration was unknown during loading, then caches the
	/// solution file path.
	/// </summary>
	private void OnAfterOpenSolution()
	{
		List<IVsHierarchy> list = new List<IVsHierarchy>();
		// Copied and cleared first, because CreateVcProjectWrapper takes this lock again and may
		// add a hierarchy back if its configuration is still unknown.
		lock (pendingProjects)
		{
			list.AddRange(pendingProjects.Keys);
			pendingProjects.Clear();
		}
		if (list.Count > 0)
		{
			foreach (IVsHierarchy item in list)
			{
				OnAfterOpenProject(item, false);
			}
		}
		solution.GetSolutionInfo(out var _, out var pbstrSolutionFile, out var _);
		SolutionPath = pbstrSolutionFile;
	}

	/// <summary>
	/// removed is ignored; closing and removing both detach without keeping a project list.
	/// </summary>
	private void OnBeforeCloseProject(IVsHierarchy proj, bool removed)
	{
		DetachProject(proj, null, false);
	}

	internal void RefreshProject(IVsHierarchy i)
	{
		ReattachProject(i, null);
	}

	/// <summary>
	/// Detaching with isReload keeps the attached flag from dropping in between; attaching again
	/// passes the saved project list and the reason. ProjectsChanged is raised here in addition to
	/// the raise inside DetachProject.
	/// </summary>
	private void ReattachProject(IVsHierarchy proj, ReattachInfo reason)
	{
		List<string> reparseFilesToRestore = DetachProject(proj, reason, isReload: true);
		TryAttachProject(proj, reparseFilesToRestore, reason);
		ProjectsChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Unknown paths are ignored; the wrapper supplies the hierarchy the refresh works on.
	/// </summary>
	public void RefreshProjectByPath(string f)
	{
		ProjectWrapperBase value;
		lock (projects)
		{
			if (!projects.TryGetValue(f, out value))
			{
				return;
			}
		}
		RefreshProject(value.hierarchy);
	}

	private void ReattachWrapper(ProjectWrapperBase c)
	{
		IVsHierarchy o = c.hierarchy;
		RefreshProject(o);
	}

	/// <summary>
	/// Removes the hierarchy from pendingProjects and from the wrapper map and disposes its
	/// wrapper. Returns the engine's project list so a reattach can restore it, or null when there
	/// was no wrapper or engine. The key is the DTE Project's FullName for VC projects and
	/// GetMkDocument for custom hosts.
	/// </summary>
	private List<string> DetachProject(IVsHierarchy proj, ReattachInfo reason, bool isReload = false)
	{
		lock (pendingProjects)
		{
			if (pendingProjects.Remove(proj))
			{
				DiagnosticLog.a(log, "A project closed while still pending active configuration determination");
			}
		}
		List<string> list = null;
		proj.GetGuidProperty(VSConstants.VSITEMID_ROOT, -1004, out var pguid);
		string result = null;
		if (pguid == VcProjectTypeGuid)
		{
			proj.GetProperty(VSConstants.VSITEMID_ROOT, -2027, out var pvar);
			if (pvar is Project project)
			{
				result = project.FullName;
			}
			else
			{
				DiagnosticLog.a(log, "Unsupported project object in OnBeforeCloseProject");
			}
		}
		else if (proj is IClangCodeSenseCompatibleProjectHost && proj is IVsProject vsProject && ErrorHandler.Failed(vsProject.GetMkDocument(VSConstants.VSITEMID_ROOT, out result)))
		{
			DiagnosticLog.a(log, "Failed to extract project name from custom project object in OnBeforeCloseProject");
		}
		// result stays null for hierarchies of other types or when the name could not be read;
		// then only ProjectsChanged is raised.
		if (result != null)
		{
			ProjectWrapperBase value = null;
			bool flag2;
			lock (projects)
			{
				projects.TryGetValue(result, out value);
				projects.Remove(result);
				flag2 = projects.Count > 0;
			}
			// During a reload the flag is left as it is, since TryAttachProject sets it right
			// after.
			if (!isReload)
			{
				HasProjectsAttached = flag2;
			}
			if (value != null)
			{
				list = value.Engine?.GetProjectList();
				// Setting restartEngine on the shared reason makes TryAttachProject call
				// InnerService.i1 once the new wrapper is in place.
				if (value.Engine?.IsEnabled == false && reason != null)
				{
					reason.restartEngine = true;
				}
				value.Dispose();
			}
		}
		NotifyProjectsChanged(null);
		return list;
	}

	/// <summary>
	/// Raises ProjectsChanged, then for a non-empty list passes a single delegate to
	/// BackgroundWork.f2.e that reattaches each listed project. isRefreshQueued keeps a wrapper
	/// from being reattached twice when the polling loop reports it again before its replacement
	/// exists.
	/// </summary>
	private void NotifyProjectsChanged(List<PendingReattach> reattachList = null)
	{
		ProjectsChanged?.Invoke(this, EventArgs.Empty);
		if (reattachList != null && reattachList.Count > 0)
		{
			BackgroundWork.f2.e(new ThreadStart(() =>
			{
				foreach (PendingReattach entry in reattachList)
				{
					if (!entry.project.isRefreshQueued)
					{
						entry.project.isRefreshQueued = true;
						IVsHierarchy hierarchy = entry.project.hierarchy;
						ReattachProject(hierarchy, entry.reattachInfo);
					}
				}
			}));
		}
	}

	public string[] GetProjectPaths()
	{
		lock (projects)
		{
			return projects.Keys.ToArray();
		}
	}

	public IProjectBackend[] GetProjects()
	{
		lock (projects)
		{
			return projects.Values.ToArray();
		}
	}

	/// <summary>
	/// Returns null for an unknown path or for a project without a profile. Per-file overrides are
	/// keyed case-insensitively by full path so they line up with the FullPath of each source file
	/// entry.
	/// </summary>
	internal ProjectSnapshot GetProjectSnapshot(string name, CppLanguageService.ObservableEngineStatus observableEngineStatus)
	{
		lock (projects)
		{
			if (!projects.TryGetValue(name, out var value))
			{
				return null;
			}
			ProjectSnapshot projectSnapshot = new ProjectSnapshot(observableEngineStatus, languageService);
			if (value.Profile == null)
			{
				return null;
			}
			string directoryName = Path.GetDirectoryName(value.projectPath);
			Dictionary<string, string[]> dictionary = new Dictionary<string, string[]>(StringComparer.InvariantCultureIgnoreCase);
			if (value.Profile.PerFileConfigurations != null)
			{
				foreach (CodeSenseProfile.PerFileConfiguration obj in value.Profile.PerFileConfigurations)
				{
					// Paths that pass the h2 test are used as given; the others are resolved
					// against the project file's directory.
					string key = (FileSystemHelper.h2(obj.FilePathRelativeToProject) ? obj.FilePathRelativeToProject : Path.GetFullPath(Path.Combine(directoryName, obj.FilePathRelativeToProject)));
					dictionary[key] = obj.CompilerArgumentsOverride?.AllFlags;
				}
			}
			foreach (SourceFileEntry item in value.SourceFiles)
			{
				SourceFileEntry obj2 = item;
				ProjectSnapshot.FileSnapshot item2 = new ProjectSnapshot.FileSnapshot
				{
					FullPath = obj2.b.FullPath,
					IncludedInBuild = obj2.a,
					ArgsOverride = null
				};
				item2.ArgsOverride = dictionary.GetOrDefault(item2.FullPath);
				projectSnapshot.AllFiles.Add(item2);
			}
			projectSnapshot.CFLAGS = value.Profile.DefaultCFLAGS?.Flags;
			projectSnapshot.CXXFLAGS = value.Profile.DefaultCXXFLAGS?.Flags;
			projectSnapshot.ConfigurationAndPlatform = value.Profile.ConfigurationAndPlatform;
			projectSnapshot.FullPath = value.projectPath;
			return projectSnapshot;
		}
	}

	/// <summary>
	/// A null path requests a refresh of every project. A request only sets a flag, and the polling
	/// loop acts on it at its next pass through ShouldRecheckConfiguration.
	/// </summary>
	internal void InvalidateProject(string f)
	{
		lock (projects)
		{
			if (f == null)
			{
				foreach (KeyValuePair<string, ProjectWrapperBase> item in projects)
				{
					item.Value.RequestRefresh();
				}
				return;
			}
			if (projects.TryGetValue(f, out var value))
			{
				value.RequestRefresh();
			}
		}
	}

	internal ICodeSenseSettingsStore GetEngineByPath(string name, bool preserveActiveProject = true)
	{
		return GetProjectWrapper(name, preserveActiveProject)?.Engine;
	}

	/// <summary>
	/// With preserveActiveProject, a successful lookup becomes the active project; pass false for
	/// lookups that must not change it.
	/// </summary>
	internal IProjectBackend GetProjectWrapper(string name, bool preserveActiveProject = true)
	{
		lock (projects)
		{
			if (projects.TryGetValue(name, out var value))
			{
				if (preserveActiveProject)
				{
					activeProjectPath = name;
				}
				return value;
			}
			return null;
		}
	}

	/// <summary>
	/// With exactly one project, its engine is returned regardless of activeProjectPath; otherwise
	/// the active project is looked up again, taking the same lock recursively.
	/// </summary>
	internal ICodeSenseSettingsStore GetActiveEngine()
	{
		lock (projects)
		{
			if (projects.Count == 1)
			{
				foreach (KeyValuePair<string, ProjectWrapperBase> item in projects)
				{
					return item.Value.Engine;
				}
			}
			if (activeProjectPath != null)
			{
				return GetEngineByPath(activeProjectPath);
			}
			return null;
		}
	}

	/// <summary>
	/// Every wrapper is asked to check its configuration: HierarchyProjectWrapper compares with its
	/// stored name and reattaches on a change, while ClangProjectWrapper ignores the call. Returns
	/// 0 in every case.
	/// </summary>
	public int OnActiveProjectCfgChange(IVsHierarchy pIVsHierarchy)
	{
		if (enabled)
		{
			List<ProjectWrapperBase> list = new List<ProjectWrapperBase>();
			lock (projects)
			{
				list.AddRange(projects.Values);
			}
			foreach (ProjectWrapperBase item in list)
			{
				item.OnConfigurationChanged();
			}
		}
		return 0;
	}

	/// <summary>
	/// The other update callbacks exist for IVsUpdateSolutionEvents and only return 0.
	/// </summary>
	public int UpdateSolution_Begin(ref int pfCancelUpdate)
	{
		return 0;
	}

	public int UpdateSolution_Cancel()
	{
		return 0;
	}

	public int UpdateSolution_Done(int fSucceeded, int fModified, int fCancelCommand)
	{
		return 0;
	}

	public int UpdateSolution_StartUpdate(ref int pfCancelUpdate)
	{
		return 0;
	}

	/// <summary>
	/// Unknown paths give false without calling the extractor.
	/// </summary>
	public bool CanAccessSettings(string name)
	{
		ProjectWrapperBase value;
		lock (projects)
		{
			if (!projects.TryGetValue(name, out value))
			{
				return false;
			}
		}
		return argumentExtractor.CanAccessCodeSenseSettings(value.Profile);
	}

	/// <summary>
	/// The accessor receives the project's profile and its IDE info, which is null for VC projects.
	/// </summary>
	public IProjectSettingsAccessor GetProjectSettingsAccessor(string name)
	{
		ProjectWrapperBase wrapper;
		lock (projects)
		{
			if (!projects.TryGetValue(name, out wrapper) || wrapper == null)
			{
				return null;
			}
		}
		return argumentExtractor.AccessCodeSenseSettings(wrapper.Profile, wrapper.GetIdeInfo());
	}

	public void SetDebugSessionProject(string codeAnalyzerProject)
	{
		debugSessionProject = codeAnalyzerProject;
	}

	/// <summary>
	/// The extractor may change project settings and ask for an immediate reattach. In that case
	/// the project is refreshed, the user is told to retry, and OperationCanceledException aborts
	/// the current search.
	/// </summary>
	public void OnMultiFileSearchStarting(object who, FileSearchRequest request)
	{
		ProjectWrapperBase wrapper;
		lock (projects)
		{
			if (!projects.TryGetValue(request.d(), out wrapper) || wrapper == null)
			{
				return;
			}
		}
		bool reattachImmediately = false;
		// Only the FullRebuildNeeded bit of the request flags is passed, as a bool.
		argumentExtractor.OnMultiFileSearchOperationStarting(wrapper.hierarchy, wrapper.Profile, this, (request.a & SearchOperationStartingParams.FullRebuildNeeded) != 0, ref reattachImmediately);
		if (reattachImmediately)
		{
			RefreshProject(wrapper.hierarchy);
			MessageBox.Show("Project settings updated. Please retry the search again.", "Clang IntelliSense", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			throw new OperationCanceledException();
		}
	}

	/// <summary>
	/// A project counts here if it has an engine or is a custom-host wrapper, even one without an
	/// engine.
	/// </summary>
	private static bool IsClangProject(ProjectWrapperBase a)
	{
		if (a.Engine != null)
		{
			return true;
		}
		if (a is ClangProjectWrapper)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// An empty solution gives false.
	/// </summary>
	public bool AllProjectsAreClang()
	{
		lock (projects)
		{
			return projects.Count > 0 && projects.Values.FirstOrDefault((ProjectWrapperBase a) => !IsClangProject(a)) == null;
		}
	}

	/// <summary>
	/// Only custom-host wrappers carry a clangProject; VC wrappers are skipped by OfType.
	/// </summary>
	public IClangCodeSenseCompatibleProject[] GetClangProjects()
	{
		lock (projects)
		{
			return projects.Values.OfType<ClangProjectWrapper>().Select((ClangProjectWrapper z) => z.clangProject).ToArray();
		}
	}

	/// <summary>
	/// profile and sourceFiles, when set, are reused by TryAttachProject for custom projects;
	/// restartEngine can be set later by DetachProject or by a change handler.
	/// </summary>
	private class ReattachInfo
	{
		public readonly ReattachReason reason;

		public CodeSenseProfile profile;

		public SourceFileSet sourceFiles;

		public bool restartEngine;

		public ReattachInfo(ReattachReason reason, CodeSenseProfile profile = null, SourceFileSet sourceFiles = null)
		{
			this.reason = reason;
			this.profile = profile;
			this.sourceFiles = sourceFiles;
		}
	}

	/// <summary>
	/// Handed to the engine factory: the project path, the code database directory, and for custom
	/// projects the project object.
	/// </summary>
	private class ProjectFrontend : ProjectDescriptor, ICppProjectFrontend, IProjectFrontend
	{
		private readonly CppLanguageServiceObject languageService;

		private readonly DocumentPath documentPath;

		private readonly string codeDbDirectory;

		private readonly IClangCodeSenseCompatibleProject advancedProject;

		public ProjectFrontend(CppLanguageServiceObject languageService, string projectPath, string codeDbDirectory, IClangCodeSenseCompatibleProject advancedProject)
		{
			this.languageService = languageService;
			documentPath = new DocumentPath(projectPath);
			this.codeDbDirectory = codeDbDirectory;
			this.advancedProject = advancedProject;
		}

		public DocumentPath DocumentPath => documentPath;

		public string CodeDbDirectory => codeDbDirectory;

		public IClangCodeSenseCompatibleProject AdvancedProject => advancedProject;

		public IProjectFrontend Frontend => this;

		/// <summary>
		/// Throws instead of returning null when no manager or editor is found; disposing the
		/// returned object disposes the editor.
		/// </summary>
		public IEditableCodeSenseProjectSettings GetEditableProjectSettings(bool allowCreate)
		{
			ProjectFileManager manager = BackgroundWork.u1.q1().l1(DocumentPath.FullPath);
			if (manager == null)
			{
				throw new Exception("Could not find " + DocumentPath.ToString());
			}
			ProjectSettingsEditor editor = manager.d_2(allowCreate);
			if (editor == null)
			{
				throw new Exception("Failed to start editing " + DocumentPath.ToString());
			}
			return new EditableProjectSettings(editor);
		}

		/// <summary>
		/// Returns the referenced project paths of the DTE project with the same full path, or null
		/// if none matches or resolving throws. Only the entries of Solution.Projects are scanned,
		/// not projects nested in solution folders.
		/// </summary>
		public string[] GetReferencedProjectPaths()
		{
			foreach (Project project in languageService.DTE.Solution.Projects)
			{
				if (project.FullName == DocumentPath.FullPath)
				{
					try
					{
						return languageService.Host.VCProjectWrapperFactory.ResolveProject(languageService.DTE.Solution, project).ReferencedProjectFullPaths;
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
			private ProjectSettingsEditor editor;

			public EditableProjectSettings(ProjectSettingsEditor editor)
			{
				this.editor = editor;
			}

			/// <summary>
			/// Appends flags to both CFLAGS and CXXFLAGS unless already present. Example: CFLAGS
			/// "-O2" with flags "-DFOO" gives "-O2 -DFOO", and a second call leaves it as is. The
			/// test is a substring match, so "-DFOO" also counts as present in "-DFOOBAR".
			/// </summary>
			public void AddIntelliSenseOnlyFlags(string flags)
			{
				VisualGDB.CodeSenseSettings codeSense = editor.c().CodeSense;
				if (string.IsNullOrEmpty(codeSense.CFLAGS))
				{
					codeSense.CFLAGS = flags;
				}
				else if (!codeSense.CFLAGS.Contains(flags))
				{
					codeSense.CFLAGS = codeSense.CFLAGS + " " + flags;
				}
				if (string.IsNullOrEmpty(codeSense.CXXFLAGS))
				{
					codeSense.CXXFLAGS = flags;
				}
				else if (!codeSense.CXXFLAGS.Contains(flags))
				{
					codeSense.CXXFLAGS = codeSense.CXXFLAGS + " " + flags;
				}
				editor.c().CodeSense = codeSense;
			}

			public void Dispose()
			{
				((IDisposable)editor).Dispose();
			}

			public void EditCodeAnalyzerSettings(EditCodeAnalyzerSettingsHandler handler)
			{
				handler(ref editor.c().CodeSense.CodeAnalyzerSettings);
			}

			/// <summary>
			/// Creates an empty HeaderDiscoverySettings first so the handler never receives null.
			/// </summary>
			public void EditHeaderDiscoverySettings(Action<HeaderDiscoverySettings> handler)
			{
				if (editor.c().CodeSense.ExtraSettings.DiscoverySettings == null)
				{
					editor.c().CodeSense.ExtraSettings.DiscoverySettings = new HeaderDiscoverySettings();
				}
				handler(editor.c().CodeSense.ExtraSettings.DiscoverySettings);
			}
		}
	}

	/// <summary>
	/// State for one attached project: hierarchy, path, tracked source files, current profile and
	/// an optional engine. Subclasses detect changes; ApplyProfile decides whether a change is
	/// applied in place or needs a rebuild, which it signals through ReattachInfo for the polling
	/// loop.
	/// </summary>
	private abstract class ProjectWrapperBase : IProjectBackend, IDisposable
	{
		public readonly IVsHierarchy hierarchy;

		public readonly string projectPath;

		private readonly ICodeSenseSettingsStore engine;

		protected readonly ClangProjectManager owner;

		protected readonly SourceFileSet sourceFiles;

		/// <summary>
		/// Set once a reattach for this wrapper has started, so later reports do not start another.
		/// </summary>
		public bool isRefreshQueued;

		/// <summary>
		/// 1 when a refresh was requested; ShouldRecheckConfiguration reads and clears it
		/// atomically.
		/// </summary>
		private int refreshRequested;

		public ProjectWrapperBase(ClangProjectManager owner, SourceFileSet sourceFiles, CodeSenseProfile profile, ICodeSenseSettingsStore engine, IVsHierarchy hierarchy, string projectPath)
		{
			this.owner = owner;
			this.sourceFiles = sourceFiles;
			this.hierarchy = hierarchy;
			Profile = profile;
			this.engine = engine;
			this.projectPath = projectPath;
		}

		public CodeSenseProfile Profile { get; protected set; }

		public IEnumerable<SourceFileEntry> SourceFiles => ((LocalSourceFiles)sourceFiles).EnumerateAllSourceFilesFromMainThread();

		public ICodeSenseSettingsStore Engine => engine;

		/// <summary>
		/// Non-null means this wrapper is stale and will be replaced; nothing resets it, because
		/// the replacement is a new wrapper.
		/// </summary>
		public ReattachInfo ReattachInfo { get; protected set; }

		public abstract void OnSourceFileRenamed(string oldPath, string newPath);

		public abstract void OnConfigurationChanged();

		public abstract void RecheckConfiguration();

		internal abstract object GetIdeInfo();

		/// <summary>
		/// Locks the file set, which the add, remove and property handlers also change under the
		/// same lock.
		/// </summary>
		public bool ContainsSourceFile(string path)
		{
			bool result;
			lock (sourceFiles)
			{
				result = ((LocalSourceFiles)sourceFiles).ContainsFile(new DocumentPath(path), out bool _);
			}
			return result;
		}

		public virtual void Dispose()
		{
			owner.log.a_2("Removing project wrapper for " + projectPath);
			Engine?.Dispose();
		}

		/// <summary>
		/// True if a refresh was requested since the last call, or if a dependency listed in the
		/// profile was written after the profile's timestamp. Example: dependency "build\flags.mk"
		/// of C:\P\app.proj is checked at C:\P\build\flags.mk. Missing files and I/O errors are
		/// skipped.
		/// </summary>
		protected bool ShouldRecheckConfiguration()
		{
			// Exchange reads and clears in one step, so one request causes one recheck even if
			// RequestRefresh runs at the same time.
			if (Interlocked.Exchange(ref refreshRequested, 0) != 0)
			{
				owner.log.a_2("Rechecking configuration for " + projectPath + " due to a refresh request");
				return true;
			}
			if (Profile == null || Profile.DependenciesRelativeToProject == null)
			{
				return false;
			}
			foreach (string dependency in Profile.DependenciesRelativeToProject)
			{
				try
				{
					string fullPath = Path.Combine(Path.GetDirectoryName(projectPath), dependency);
					if (File.Exists(fullPath) && File.GetLastWriteTime(fullPath) > Profile.Timestamp)
					{
						owner.log.a_2("Rechecking configuration for " + projectPath + " due to changed " + fullPath);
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
		/// Starting or stopping support and a configuration switch need a rebuild and return early.
		/// Changed default flags or settings are applied to the engine in place but still set
		/// ReattachInfo, as do changed external source sets. Changes to per-file overrides alone
		/// are pushed to the engine without a rebuild. Returns true if anything changed; the
		/// profile is replaced unless an early return occurs.
		/// </summary>
		protected bool ApplyProfile(CodeSenseProfile newProfile, SourceFileSet newSourceFiles = null)
		{
			// With no current profile or engine, only a non-null new profile matters, and it needs
			// a new engine, so the rebuild also asks for a restart.
			if (Profile == null || Engine == null)
			{
				if (newProfile == null)
				{
					return false;
				}
				owner.log.a_2(projectPath + " will now use the CppEngine");
				ReattachInfo = new ReattachInfo(ReattachReason.StartedSupportingProject, newProfile, newSourceFiles)
				{
					restartEngine = true
				};
				return true;
			}
			if (newProfile == null)
			{
				owner.log.a_2(projectPath + " will no longer use the CppEngine");
				ReattachInfo = new ReattachInfo(ReattachReason.StoppedSupportingProject);
				return true;
			}
			bool changed = false;
			if (newProfile.ConfigurationAndPlatform != Profile.ConfigurationAndPlatform)
			{
				ReattachInfo = new ReattachInfo(ReattachReason.ConfigurationChanged, newProfile, newSourceFiles);
				return true;
			}
			if (!object.Equals(newProfile.DefaultCFLAGS, Profile.DefaultCFLAGS) || !object.Equals(newProfile.DefaultCXXFLAGS, Profile.DefaultCXXFLAGS))
			{
				Engine.ReplaceFlagChunk(newProfile.DefaultCFLAGS, newProfile.DefaultCXXFLAGS);
				changed = true;
				ReattachInfo = new ReattachInfo(ReattachReason.DefaultCFlagsUpdated, newProfile, newSourceFiles);
			}
			if (Engine.ApplySettings(newProfile.Settings))
			{
				changed = true;
				ReattachInfo = new ReattachInfo(ReattachReason.ProjectSettingsUpdated, newProfile, newSourceFiles);
			}
			// A false result from h1 on the two ExternalSourceSetFiles lists triggers a rebuild.
			if (!DelegateHelpers.h1<string>(newProfile.ExternalSourceSetFiles, Profile.ExternalSourceSetFiles, null))
			{
				ReattachInfo = new ReattachInfo(ReattachReason.ExternalSourcesUpdated, newProfile, newSourceFiles);
				changed = true;
			}
			string projectDir = Path.GetDirectoryName(projectPath);
			// Per-file overrides are compared by relative path. Each new entry whose override is
			// new or different is reported, and its old entry is then set to null; entries still
			// non-null afterwards had their override removed and are reported with null flags.
			// Example: old {a.c:X, b.c:Y} and new {a.c:X, c.c:Z} report c.c with Z and b.c with
			// null.
			Dictionary<string, CompilerFlagsForCodeSense> oldFlags = new Dictionary<string, CompilerFlagsForCodeSense>(StringComparer.InvariantCultureIgnoreCase);
			if (Profile.PerFileConfigurations != null)
			{
				foreach (CodeSenseProfile.PerFileConfiguration cfg in Profile.PerFileConfigurations)
				{
					oldFlags[cfg.FilePathRelativeToProject] = cfg.CompilerArgumentsOverride;
				}
			}
			List<KeyValuePair<string, CompilerFlagsForCodeSense>> changedFiles = new List<KeyValuePair<string, CompilerFlagsForCodeSense>>();
			if (newProfile.PerFileConfigurations != null)
			{
				foreach (CodeSenseProfile.PerFileConfiguration cfg in newProfile.PerFileConfigurations)
				{
					if (!oldFlags.TryGetValue(cfg.FilePathRelativeToProject, out var previous) || !object.Equals(previous, cfg.CompilerArgumentsOverride))
					{
						string fullPath = (FileSystemHelper.h2(cfg.FilePathRelativeToProject) ? cfg.FilePathRelativeToProject : Path.GetFullPath(Path.Combine(projectDir, cfg.FilePathRelativeToProject)));
						changedFiles.Add(new KeyValuePair<string, CompilerFlagsForCodeSense>(fullPath, cfg.CompilerArgumentsOverride));
						changed = true;
					}
					oldFlags[cfg.FilePathRelativeToProject] = null;
				}
			}
			foreach (KeyValuePair<string, CompilerFlagsForCodeSense> item in oldFlags)
			{
				if (item.Value != null)
				{
					changed = true;
					changedFiles.Add(new KeyValuePair<string, CompilerFlagsForCodeSense>(Path.Combine(projectDir, item.Key), null));
				}
			}
			// Skipped when a rebuild is pending, since the replacement wrapper starts from the new
			// profile; otherwise the update is passed to BackgroundWork.f2.e.
			if (changedFiles.Count > 0 && ReattachInfo == null)
			{
				BackgroundWork.f2.e(new ThreadStart(() => Engine.SetProjectFlags(changedFiles)));
			}
			Profile = newProfile;
			return changed;
		}

		/// <summary>
		/// Only sets the flag; the next polling pass acts on it.
		/// </summary>
		public void RequestRefresh()
		{
			refreshRequested = 1;
		}
	}

	/// <summary>
	/// Keeps the file set in step with hierarchy adds, deletes, renames and build-exclusion
	/// changes, and rebuilds itself when the active configuration name changes. Rechecks rebuild
	/// the profile from the DTE project for the stored configuration.
	/// </summary>
	private class HierarchyProjectWrapper : ProjectWrapperBase, IVsHierarchyEvents
	{
		/// <summary>
		/// Canonical configuration name captured at creation and compared with the current active
		/// one to detect a switch.
		/// </summary>
		private readonly string configurationName;

		private uint hierarchyEventsCookie;

		private readonly IVsHierarchy vsHierarchy;

		private VcProjectLocator projectLocator;

		public HierarchyProjectWrapper(ClangProjectManager owner, IVsHierarchy hierarchy, VcProjectLocator locator, IVCConfiguration configuration, ICodeSenseSettingsStore engine, SourceFileSet sourceFiles, CodeSenseProfile profile)
			: base(owner, sourceFiles, profile, engine, hierarchy, locator.FullName)
		{
			configurationName = configuration.NameIncludingPlatform;
			projectLocator = locator;
			// Dispose uses this cookie to unadvise.
			hierarchy.AdviseHierarchyEvents(this, out hierarchyEventsCookie);
			vsHierarchy = hierarchy;
			// MSBuild property changes only request a refresh, which the polling loop picks up.
			if ((Profile?.AttachToMSBuildProperties ?? false) && configuration != null)
			{
				configuration.TryRegisterPropertyChangeHandler(new EventHandler(OnMsBuildPropertyChanged));
			}
		}

		public Project Project => projectLocator.GetDteProject();

		/// <summary>
		/// Before the engine is disposed, each entry's DocumentServiceSlot gets EmptyServiceMarker
		/// as its service provider; then the base disposes the engine and hierarchy events are
		/// unadvised.
		/// </summary>
		public override void Dispose()
		{
			foreach (ConfigurationEntry entry in DataExtensions.EnsureNotNull<ConfigurationEntry>(Engine?.Entries))
			{
				DocumentServiceSlot slot = entry.x()?.g_2() as DocumentServiceSlot;
				if (slot != null)
				{
					slot.ServiceProvider = EmptyServiceMarker.Instance;
				}
			}
			base.Dispose();
			if (hierarchyEventsCookie != 0)
			{
				vsHierarchy.UnadviseHierarchyEvents(hierarchyEventsCookie);
				hierarchyEventsCookie = 0u;
			}
		}

		internal override object GetIdeInfo()
		{
			return null;
		}

		/// <summary>
		/// Only source extensions count: renaming a.h to a.c adds a.c without removing anything,
		/// and renaming a.c to a.h only removes a.c.
		/// </summary>
		public override void OnSourceFileRenamed(string oldPath, string newPath)
		{
			bool oldIsSource = owner.languageService.IsSourceFileExtension(Path.GetExtension(oldPath));
			bool newIsSource = owner.languageService.IsSourceFileExtension(Path.GetExtension(newPath));
			if (oldIsSource)
			{
				RemoveSourceFile(oldPath);
			}
			if (newIsSource)
			{
				AddSourceFile(newPath);
			}
		}

		/// <summary>
		/// Duplicates are logged and ignored; new files are added as included in build, and the
		/// engine is told outside the lock.
		/// </summary>
		private void AddSourceFile(string path)
		{
			lock (sourceFiles)
			{
				if (((LocalSourceFiles)sourceFiles).ContainsFile(new DocumentPath(path), out bool _))
				{
					DiagnosticLog.a(owner.log, path + " already belongs to " + projectPath);
					return;
				}
				owner.log.a_2(path + " added to " + projectPath);
				sourceFiles.AddFile(new DocumentPath(path), true);
			}
			Engine?.SetFlagEnabled(path, true);
			owner.NotifyProjectsChanged(null);
		}

		/// <summary>
		/// Files not in the set are logged and ignored, so the engine is not told.
		/// </summary>
		private void RemoveSourceFile(string path)
		{
			lock (sourceFiles)
			{
				if (!sourceFiles.RemoveFile(new DocumentPath(path)))
				{
					DiagnosticLog.a(owner.log, "removed " + path + " does not belong to " + projectPath);
					return;
				}
				owner.log.a_2(path + " removed from to " + projectPath);
			}
			Engine?.RemoveProject(path);
			owner.NotifyProjectsChanged(null);
		}

		public int OnInvalidateIcon(IntPtr hicon)
		{
			return 0;
		}

		/// <summary>
		/// Treated as a possible configuration change.
		/// </summary>
		public int OnInvalidateItems(uint itemidParent)
		{
			OnConfigurationChanged();
			return 0;
		}

		/// <summary>
		/// Reattaches only when a non-empty active configuration name can be read and differs from
		/// the stored one; any failure leaves the wrapper as it is.
		/// </summary>
		public override void OnConfigurationChanged()
		{
			IVsProjectCfg[] configurations = new IVsProjectCfg[1];
			if (ErrorHandler.Succeeded(owner.buildManager.FindActiveProjectCfg(IntPtr.Zero, IntPtr.Zero, vsHierarchy, configurations)) && configurations[0] != null && ErrorHandler.Succeeded(configurations[0].get_CanonicalName(out string newConfiguration)) && !string.IsNullOrEmpty(newConfiguration) && newConfiguration != configurationName)
			{
				owner.log.a_2(projectPath + " configuration changed from " + configurationName + " to " + newConfiguration);
				owner.ReattachWrapper(this);
			}
		}

		/// <summary>
		/// Returns the canonical name only for physical file items; a COMException leaves typeGuid
		/// empty, so the item is rejected.
		/// </summary>
		private string GetFileName(uint itemId)
		{
			Guid typeGuid = Guid.Empty;
			int hr = 0;
			try
			{
				hr = vsHierarchy.GetGuidProperty(itemId, -1004, out typeGuid);
			}
			catch (COMException)
			{
			}
			if (ErrorHandler.Failed(hr) || VSConstants.GUID_ItemType_PhysicalFile != typeGuid)
			{
				return null;
			}
			hr = vsHierarchy.GetCanonicalName(itemId, out string name);
			if (!ErrorHandler.Failed(hr))
			{
				return name;
			}
			return null;
		}

		/// <summary>
		/// Non-source files such as headers are ignored here, although CreateVcProjectWrapper
		/// tracks them. Returns 0 in every case.
		/// </summary>
		public int OnItemAdded(uint itemidParent, uint itemidSiblingPrev, uint itemidAdded)
		{
			string path = GetFileName(itemidAdded);
			if (path == null || !owner.languageService.IsSourceFileExtension(Path.GetExtension(path)))
			{
				return 0;
			}
			AddSourceFile(path);
			return 0;
		}

		public int OnItemDeleted(uint itemid)
		{
			string path = GetFileName(itemid);
			if (path == null || !owner.languageService.IsSourceFileExtension(Path.GetExtension(path)))
			{
				return 0;
			}
			RemoveSourceFile(path);
			return 0;
		}

		public int OnItemsAppended(uint itemidParent)
		{
			return 0;
		}

		private static string DescribeBuildState(bool included)
		{
			if (!included)
			{
				return "excluded from build";
			}
			return "included in build";
		}

		public int OnPropertyChanged(uint itemid, int propid, uint flags)
		{
			// Only this property id is handled, as a change to a file's build exclusion.
			if (propid == -2048)
			{
				string path = GetFileName(itemid);
				if (path != null && owner.languageService.IsSourceFileExtension(Path.GetExtension(path)))
				{
					// A file the VC project cannot find counts as excluded, through ?? true.
					bool included = !(projectLocator.GetVcProject().TryGetFileByName(path)?.IsExcludedFromBuild(configurationName) ?? true);
					lock (sourceFiles)
					{
						// An untracked file is logged and then added with the computed state; a
						// tracked file whose state did not change returns early.
						if (!((LocalSourceFiles)sourceFiles).ContainsFile(new DocumentPath(path), out bool wasIncluded))
						{
							DiagnosticLog.a(owner.log, "OnPropertyChanged(): " + path + " does not belong to " + projectPath);
						}
						else if (wasIncluded == included)
						{
							return 0;
						}
						sourceFiles.AddFile(new DocumentPath(path), included);
						Engine?.SetProjectEnabled(path, included);
					}
					owner.log.a_2(path + " is now " + DescribeBuildState(included) + " in " + projectPath);
					owner.NotifyProjectsChanged(null);
				}
			}
			return 0;
		}

		/// <summary>
		/// Rebuilds the profile from the DTE project only when ShouldRecheckConfiguration says so;
		/// ApplyProfile then chooses between an in-place update and a rebuild.
		/// </summary>
		public override void RecheckConfiguration()
		{
			if (!ShouldRecheckConfiguration())
			{
				return;
			}
			CodeSenseProfile profile = owner.argumentExtractor.BuildProfileForSupportedCppProject(Project, configurationName, owner.languageService);
			ApplyProfile(profile, null);
		}

		private void OnMsBuildPropertyChanged(object sender, EventArgs e)
		{
			RequestRefresh();
		}
	}

	/// <summary>
	/// The project object reports its own configuration changes through
	/// IntelliSenseConfigurationChanged, and RecheckConfiguration asks it to look for changes.
	/// </summary>
	private class ClangProjectWrapper : ProjectWrapperBase
	{
		public readonly IClangCodeSenseCompatibleProject clangProject;

		public ClangProjectWrapper(ClangProjectManager owner, IVsHierarchy hierarchy, IClangCodeSenseCompatibleProject project, string projectPath, ICodeSenseSettingsStore engine, SourceFileSet sourceFiles, CodeSenseProfile profile)
			: base(owner, sourceFiles, profile, engine, hierarchy, projectPath)
		{
			clangProject = project;
			project.IntelliSenseConfigurationChanged += OnIntelliSenseConfigurationChanged;
		}

		internal override object GetIdeInfo()
		{
			return clangProject.TryCollectIDELevelInfo();
		}

		/// <summary>
		/// With a file list, old and new paths are compared case-insensitively; more than ten
		/// changes rebuild the wrapper, fewer are applied one by one. The profile is then applied
		/// unless a rebuild is pending.
		/// </summary>
		private void OnIntelliSenseConfigurationChanged(object sender, ConfigurationInvalidatedProjectArgs args)
		{
			if (args.Profile == null)
			{
				return;
			}
			if (args.AllFiles != null)
			{
				string[] addedFiles;
				string[] removedFiles;
				lock (sourceFiles)
				{
					string[] oldFiles = ((LocalSourceFiles)sourceFiles).EnumerateAllSourceFilesFromMainThread().Select((SourceFileEntry f) => f.b.FullPath).ToArray();
					string[] newFiles = ((LocalSourceFiles)args.AllFiles).EnumerateAllSourceFilesFromMainThread().Select((SourceFileEntry f) => f.b.FullPath).ToArray();
					addedFiles = newFiles.Except(oldFiles, StringComparer.OrdinalIgnoreCase).ToArray();
					removedFiles = oldFiles.Except(newFiles, StringComparer.OrdinalIgnoreCase).ToArray();
				}
				// Example: 8 added and 3 removed make 11, so the wrapper is rebuilt; 5 and 5 make
				// 10 and are applied in place.
				if (addedFiles.Length + removedFiles.Length > 10)
				{
					// A restart is requested unless the event asks that open files not be
					// reattached.
					ReattachInfo = new ReattachInfo(ReattachReason.TooManyFilesChanged, args.Profile, args.AllFiles)
					{
						restartEngine = args.ActionForPreviouslyOpenedFiles != ExistingFileReattachingMode.None
					};
				}
				else
				{
					foreach (string file in removedFiles)
					{
						lock (sourceFiles)
						{
							sourceFiles.RemoveFile(new DocumentPath(file));
						}
						Engine?.RemoveProject(file);
					}
					// Added files take their build state from the new file set.
					foreach (string file in addedFiles)
					{
						lock (sourceFiles)
						{
							((LocalSourceFiles)args.AllFiles).ContainsFile(new DocumentPath(file), out bool included);
							sourceFiles.AddFile(new DocumentPath(file), included);
						}
						Engine?.SetFlagEnabled(file, true);
					}
					bool reloadOpenFiles = false;
					// Open files are reloaded when the mode is Always, or when it is
					// IfFilesChanged and at least one file was added or removed.
					if (args.ActionForPreviouslyOpenedFiles == ExistingFileReattachingMode.Always || (removedFiles.Length + addedFiles.Length > 0 && args.ActionForPreviouslyOpenedFiles == ExistingFileReattachingMode.IfFilesChanged))
					{
						reloadOpenFiles = true;
					}
					if (reloadOpenFiles || args.ReparseOpenFiles)
					{
						// Both follow-ups are passed as one delegate to BackgroundWork.k.
						BackgroundWork.k(() =>
						{
							if (reloadOpenFiles)
							{
								owner.languageService.InnerService.i1();
							}
							if (args.ReparseOpenFiles)
							{
								Engine?.Refresh();
							}
						});
					}
				}
			}
			// Also runs for a profile-only event that has no file list.
			if (ReattachInfo == null)
			{
				ApplyProfile(args.Profile, null);
			}
		}

		public override void OnConfigurationChanged()
		{
		}

		/// <summary>
		/// Unsubscribes before disposing the project, so no change event reaches a disposed
		/// wrapper.
		/// </summary>
		public override void Dispose()
		{
			clangProject.IntelliSenseConfigurationChanged -= OnIntelliSenseConfigurationChanged;
			((IDisposable)clangProject).Dispose();
			base.Dispose();
		}

		public override void OnSourceFileRenamed(string oldPath, string newPath)
		{
		}

		/// <summary>
		/// Once a rebuild is pending, further checks are skipped; the flag passed tells the project
		/// whether a refresh was requested or a dependency changed, and computing it clears the
		/// refresh request.
		/// </summary>
		public override void RecheckConfiguration()
		{
			if (ReattachInfo == null)
			{
				clangProject.CheckForChanges(ShouldRecheckConfiguration());
			}
		}
	}

	/// <summary>
	/// Pairs a wrapper with its ReattachInfo as read by the polling loop.
	/// </summary>
	private struct PendingReattach
	{
		public ProjectWrapperBase project;

		public ReattachInfo reattachInfo;

		public PendingReattach(ProjectWrapperBase project)
		{
			this.project = project;
			reattachInfo = project.ReattachInfo;
		}
	}

	private enum ReattachReason
	{
		TooManyFilesChanged,
		StartedSupportingProject,
		StoppedSupportingProject,
		ConfigurationChanged,
		DefaultCFlagsUpdated,
		ProjectSettingsUpdated,
		ExternalSourcesUpdated
	}

	/// <summary>
	/// The view of a project returned by GetProjects and GetProjectWrapper: its engine, which may
	/// be null, and a file membership test.
	/// </summary>
	public interface IProjectBackend
	{
		ICodeSenseSettingsStore Engine { get; }

		bool ContainsSourceFile(string path);
	}
}
