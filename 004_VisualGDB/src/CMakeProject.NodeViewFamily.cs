/*
 * Models a CMake project inside the IDE. It builds a project context for the active configuration,
 * runs CMake through a file-API or server-mode client and turns the parsed reply into target
 * nodes, compile flags, build requests and debug launch information. LoadProjectStructure is the
 * main entry point, and most setting changes and configuration switches lead to it. It disposes
 * the previous client, recreates the context and logger, wires the client and parser events and
 * starts CMake. OnReplyReceived then runs header discovery, stores FileApiReply and calls
 * UpdateProjectState, which rebuilds the root node, startup target and compile-database provider.
 * State shared across these steps lives in m_CMakeClient, blx, m_BuildLogger, FileApiReply,
 * m_StartupTarget and m_TargetSpecificSettings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BSPEngine;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using GalleRio.CppEngine;
using GalleRio.IntelliSense;
using VisualGDB;
using VisualGDB.Backend;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Core.CMakeClient;
using IHighLevelHeaderDiscoveryTip = CppProjectEngine.Interfaces.IHighLevelHeaderDiscoveryTip;
using ITopSourceBarModel = CppProjectEngine.Interfaces.ITopSourceBarModel;
using IBuildSettingsAccesor = CppProjectEngine.Interfaces.IBuildSettingsAccesor;
using ExistingFileReattachingMode = CppProjectEngine.Interfaces.ExistingFileReattachingMode;

internal partial class CMakeProject : b21, yh2, u61, IDisposable, s6, j3, y2, wi2<o8.BuildTarget>, IAdvancedProjectWithHeaderDiscoverySupport, IBuildSettingsAccesor
{
	public System.Windows.Forms.ImageList IconImageList
	{
		get { return ((v22)m_BuiltInIcons).a; }
	}

	public Guid ProjectGuid { get; private set; }

	public Type[] SupportedObjectTypes { get; }

	/// <summary>
	/// Picks the project class from the CMake mode settings, and the Android extension is checked
	/// before the ESP-IDF one. If settings.Build is not CMakeBuildSubsystemSettings, both lookups
	/// give null and a plain CMakeProject is created, whose constructor then throws because the
	/// settings are not CMake-based.
	/// </summary>
	internal static u61 CreateProject(ik icons, VisualGDBProjectSettings2 settings)
	{
		var android = (settings.Build as CMakeBuildSubsystemSettings)?.ProjectModeSettings?.AndroidExtension;
		if (android != null)
			return new jr(icons, settings, android);
		var espIdf = (settings.Build as CMakeBuildSubsystemSettings)?.ProjectModeSettings?.ESPIDFExtension;
		if (espIdf != null)
			return new EspIdfProject(icons, settings, espIdf);
		return new CMakeProject(icons, settings);
	}

	/// <summary>
	/// The project info is filled from the configuration that is active at call time, before the
	/// reload. The reload then gets the debugger port from the global CMake settings, so CMake is
	/// started with that port and the session connects to it on the build host's name, or on
	/// localhost when no host name is known.
	/// </summary>
	public void StartDebugging(bool deleteBuildDirectory, string initialBreakpoint = null)
	{
		bu configuration = m_ActiveTopLevelConfiguration;
		var ret = new IDELevelProjectInfoForDebugging();
		FillBuildProjectInfo(ret, configuration);
		int port = wn2.j2.u_2.CMake.CMakeDebuggerPort;
		// A non-zero port makes LoadProjectStructure append --debug-server-port in file-API mode
		// and skip the "Loading project structure..." status message.
		LoadProjectStructure(deleteBuildDirectory, false, port);
		string host = blx?.m2?.HostName ?? "localhost";
		var launchOptions = new GDBSessionLaunchOptions()
		{
			MainSettingsFile = new ProjectSettingsFileInfo(blv.SavedFileName),
			ProjectInfo = ret,
			CMakeEndpoint = new GDBSessionLaunchOptions.CMakeDebuggerEndpoint() { Hostname = host, Port = port, InitialTargetBreakpoint = initialBreakpoint }
		};
		wn2.j2.h1.o2(launchOptions, false);
	}

	/// <summary>
	/// In the local branch the user picks a .cmake file, and its directory, with backslashes turned
	/// into forward slashes, is what gets stored. Cancelling the local dialog throws
	/// OperationCanceledException, so the settings are not touched.
	/// </summary>
	public void AddReferenceDirectory(hr2 changeType)
	{
		string selected;
		if (blx?.l2 ?? false)
		{
			using (yk1 connection = wn2.j2.k1.m1(BuildHostSettings))
				selected = wn2.g2(new t9(connection.u), null, null, null, ht1.e1.b, false);
		}
		else
		{
			var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "CMake Files|*.cmake", Title = "Add a CMake directory" };
			if (dlg.ShowDialog() != true)
				throw new OperationCanceledException();
			selected = Path.GetDirectoryName(dlg.FileName).Replace('\\', '/');
		}
		// hr2.s appends the directory to the prefix directories; every other value appends it to
		// the module directories. A full reload follows so that CMake sees the new path.
		if (changeType == hr2.s)
			m_SettingsContainer.ExtraPrefixDirectories = m_SettingsContainer.ExtraPrefixDirectories.EnsureNotNull().AppendSlow(selected).ToArray();
		else
			m_SettingsContainer.ExtraModuleDirectories = m_SettingsContainer.ExtraModuleDirectories.EnsureNotNull().AppendSlow(selected).ToArray();
		l2();
		LoadProjectStructure(false, false, 0);
		qn1.c("Successfully added a reference to " + selected + " to project settings.", new object[0]);
	}

	/// <summary>
	/// Throws when there is no project context. Which host settings are used for browsing depends
	/// on blx.a3; when those settings are not valid, a local file dialog is used instead.
	/// </summary>
	internal void AddDebugOnlyTarget()
	{
		if (blx == null)
			throw new Exception("No project context");

		var info = blx.a3 ? blx.m3 : blx.m2;
		string selected = null;
		if (RemoteHostSettings.IsValid(info))
		{
			selected = p32.l1(null, info, "/", ht1.e1.b);
		}
		else
		{
			var dlg = new System.Windows.Forms.OpenFileDialog() { Title = "Locate an executable to debug ", Filter = "All files|*.*" };
			if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				selected = dlg.FileName.Replace('\\', '/');
		}

		if (selected == null)
			throw new OperationCanceledException();

		// The new entry only becomes a node after UpdateProjectState turns it into a synthetic
		// target through CreateDebugOnlyTarget. OnDeactivated leads to RequestReload, which runs
		// that merge.
		var target = new DebugOnlyTarget() { Path = selected };
		CMakeModeSettings.DebugOnlyTargets = CMakeModeSettings.DebugOnlyTargets.EnsureNotNull().AppendSlow(target).ToArray();
		OnDeactivated();
		l2();
	}

	/// <summary>
	/// With discoverHeaders set, the work moves to a new thread, and DiscoverHeadersInBackground
	/// calls RequestReload(false) again when it finishes. Without a stored reply there is nothing
	/// to rebuild, so the call does nothing.
	/// </summary>
	public void RequestReload(bool discoverHeaders = false)
	{
		if (discoverHeaders)
		{
			new Thread(DiscoverHeadersInBackground).Start();
			return;
		}

		if (FileApiReply == null)
			return;

		UpdateProjectState();
	}

	public void RestartConfiguration(bool deleteBuildDirectory)
	{
		// Takes the light path only when the state is rp2.b, a client already exists and the build
		// directory is kept: the context is rebuilt and the existing client is re-run. Every other
		// case goes through a full LoadProjectStructure.
		if (base.i2.a == rp2.b && m_CMakeClient != null && !deleteBuildDirectory)
		{
			RecreateProjectContext(m_ActiveTopLevelConfiguration);
			m_CMakeClient.d_2(null, false);
			return;
		}
		LoadProjectStructure(deleteBuildDirectory, false, 0);
	}

	/// <summary>
	/// Depth-first walk over the node tree. Target nodes are always yielded, but their children are
	/// searched only when the node is also a t42; nodes that are not targets are always descended
	/// into. A null child list counts as empty.
	/// </summary>
	protected static IEnumerable<zh2> EnumerateTargets(y51 node)
	{
		if (node is zh2 target)
		{
			yield return target;
			if (!(target is t42))
				yield break;
		}

		foreach (y51 child in node.a_4.EnsureNotNull())
			foreach (zh2 nested in EnumerateTargets(child))
				yield return nested;
	}

	public override IDELevelProjectInfoForPropertyEditing GetPropertyEditingInfo()
	{
		var ret = new IDELevelProjectInfoForPropertyEditing();
		FillBuildProjectInfo(ret, m_ActiveTopLevelConfiguration);
		return ret;
	}

	/// <summary>
	/// First tries the mapping with the last argument true. Only when that gives null and the path
	/// style is not RemoteUnix is a second attempt made with false. If both give null, the method
	/// throws a message meant for the user rather than returning null.
	/// </summary>
	public string MapLocalPathToRemote(string localPath)
	{
		zx context = blx;
		if (context == null)
			throw new Exception("Failed to map path. Missing project context.");
		string result = context.v3.LocalSourcePathToGDBSourcePath(localPath, context.d, true);
		if (result != null)
			return result;
		if (context.v3.PathStyle != VisualGDBProjectHelpers.GDBPathStyle.RemoteUnix)
			result = context.v3.LocalSourcePathToGDBSourcePath(localPath, context.d, false);
		if (result == null)
			throw new Exception("Don't know how to map " + localPath + " to the path on the target system. Please select another location.");
		return result;
	}

	public override void OnConfigurationLoaded()
	{
		base.OnConfigurationLoaded();
		LoadProjectStructure(false, false, 0);
	}

	/// <summary>
	/// When a build logger exists, the exception text is sent to it one line at a time, split on
	/// '\n'. Otherwise the whole text goes to the status log, and if neither exists the exception
	/// is dropped.
	/// </summary>
	private void ReportException(Exception ex)
	{
		if (m_BuildLogger != null)
		{
			foreach (string line in ex.ToString().Split(new char[] { '\n' }))
				m_BuildLogger?.c_2(line, true, null);
			return;
		}
		m_StatusLog?.b_2(ex.ToString());
	}

	/// <summary>
	/// Central refresh, run after every state change or reply. It stores the optional new state,
	/// reports the last error if the state is rp2.e, and tells subclasses about the context. It
	/// then either rebuilds everything that depends on the solution or shows the placeholder root.
	/// Last, it decides whether the build logger survives.
	/// </summary>
	private void UpdateProjectState(op2? newState = null)
	{
		if (newState.HasValue)
			base.i2 = newState.Value;

		rp2 state = base.i2.a;
		o8 solution = FileApiReply?.b;
		// m_LastError is set by the failure paths of LoadProjectStructure and OnReplyReceived
		// before they move to rp2.e.
		if (state == rp2.e && m_LastError != null)
			ReportException(m_LastError);

		OnProjectContextChanged(blx, m_BuildDirectories, state);
		if (solution != null)
		{
			bool debugOnlyTargetsAdded = false;
			// Debug-only targets are merged into the first project of solution.e only; the flag
			// stops the loop from touching later projects. Entries that already have c1 set come
			// from an earlier merge and are dropped first, so repeated refreshes do not duplicate
			// them. For example, targets A, B and an older X, with settings listing X and Y, give
			// A, B, X, Y. WhereNotNull removes entries with an empty path.
			if (CMakeModeSettings.DebugOnlyTargets != null)
			{
				foreach (o8.i project in solution.e)
				{
					if (!debugOnlyTargetsAdded && CMakeModeSettings?.DebugOnlyTargets != null)
					{
						project.e = project.e.EnsureNotNull()
							.Where(t => t.c1 == null)
							.Concat(CMakeModeSettings.DebugOnlyTargets.Select(t => CreateDebugOnlyTarget(project, t)))
							.WhereNotNull()
							.ToArray();
						debugOnlyTargetsAdded = true;
					}
				}
			}

			qp1 references;
			// When the edit manager reports a target rename, the main-target id and any per-target
			// settings move from the old key to the new key, and the virtual folders are updated,
			// so that the stored settings keep pointing at the renamed target.
			ry.VirtualFolderItemReplacer rename = m_EditManager.ResolveTargetReferences(solution, out references);
			if (rename != null)
			{
				if (m_SettingsContainer.MainCMakeTarget == zh2.v(rename.b))
				{
					m_SettingsContainer.MainCMakeTarget = zh2.v(rename.c);
					l2();
				}
				if (m_TargetSpecificSettings.TryGetValue(zh2.f(rename.b), out var settings))
				{
					m_TargetSpecificSettings[zh2.f(rename.c)] = settings;
					m_TargetSpecificSettings.Remove(zh2.f(rename.b));
					l2();
				}
				if (rename.ReplaceItemInFolders(m_SettingsContainer.ProjectModeSettings.VirtualFolders))
					l2();
			}

			// The check for ambiguous targets runs only when the zk2 flag and the global
			// DetectAmbiguousTargets option are both on; otherwise the tip stays as it was.
			if (zk2.a(zk2.b.h, false) && wn2.j2.u_2.CMake.DetectAmbiguousTargets)
				CheckForAmbiguousTargetAssociation(solution?.l);

			// A new compile-database provider is built on every refresh, so IntelliSense always
			// reads the current solution and context. The second argument tells bly.m whether the
			// project is still in the loading state rp2.c.
			fd2 provider = new CompileDatabaseProvider(this, solution, blx);
			bly.m(provider, state == rp2.c);
			bool hasErrors = state == rp2.e;
			// The old startup node is told g(false) before the new one is told g(true), so at most
			// one node carries the flag even when the same node is selected again.
			zh2 startupTarget = SelectTargetNode(solution, hasErrors, references);
			if (hasErrors)
				m_StatusLog?.a_2();
			m_StartupTarget?.g(false);
			m_StartupTarget = startupTarget;
			startupTarget?.g(true);
		}
		else
		{
			// With no solution, the root is replaced by a jp1 placeholder only if it is not one
			// already, and the placeholder then shows the current state.
			if (!(base.b3 is jp1))
				base.b3 = new jp1(this);
			(base.b3 as jp1)?.b(state);
		}

		// The logger gets a_2 unless the state is rp2.e, so an error log stays visible. It is
		// disposed whenever the state is not rp2.c, which means it only lives while loading is in
		// progress.
		if (state != rp2.e)
			m_BuildLogger?.a_2();

		if (state != rp2.c)
		{
			m_BuildLogger?.Dispose();
			m_BuildLogger = null;
		}
	}

	/// <summary>
	/// Only STATIC_LIBRARY, SHARED_LIBRARY and EXECUTABLE targets are counted. A target with null
	/// t.c counts as having no source list; otherwise a false t.c.cvy.e counts toward the other
	/// total. The tip appears when that second count is more than half of the targets that have
	/// source lists, using integer division: with 10 targets, 2 without lists and 5 flagged, 5 &gt;
	/// (10 - 2) / 2 = 4, so the tip is shown.
	/// </summary>
	private void CheckForAmbiguousTargetAssociation(IEnumerable<o8.BuildTarget> targets)
	{
		int total = 0, missingTargetArtifacts = 0, missingSourceFileLists = 0;

		foreach (var t in targets.EnsureNotNull())
		{
			string type = t.o1?.type;
			if (type == "STATIC_LIBRARY" || type == "SHARED_LIBRARY" || type == "EXECUTABLE")
			{
				total++;
				if (t.c == null)
					missingSourceFileLists++;
				else if (!t.c.cvy.e)
					missingTargetArtifacts++;
			}
		}

		if (missingTargetArtifacts > 0 && missingTargetArtifacts > (total - missingSourceFileLists) / 2)
		{
			m_AmbiguousTargetsTip = new HeaderDiscoveryTip();
			return;
		}
		m_AmbiguousTargetsTip = null;
	}

	/// <summary>
	/// The nd1 root is reused when e_2 accepts the new solution; otherwise a new one is built. The
	/// main target is matched by its stored id first, then by the first target with a1 set. The
	/// result is null when neither exists.
	/// </summary>
	protected virtual zh2 SelectTargetNode(o8 solution, bool hasErrors, qp1 references)
	{
		if ((base.b3 as nd1)?.e_2(solution) != true)
			base.b3 = new nd1(this, solution);
		nd1 root = base.b3 as nd1;
		// Assigned only when the value differs, so an unchanged error flag does not cause a
		// needless update on the root.
		if (root.h != hasErrors)
			root.h = hasErrors;
		zh2[] targets = EnumerateTargets(base.b3).ToArray();
		zh2 result = targets.FirstOrDefault(t => zh2.v(t.e) == m_SettingsContainer.MainCMakeTarget);
		if (result == null)
			result = targets.FirstOrDefault(t => t.a1);
		return result;
	}

	public void OpenFileAt(w32 file, bool activate = false)
	{
		base.f1(file.e(), activate);
	}

	public override void OnDeactivated()
	{
		base.OnDeactivated();
		RequestReload(false);
		bly.g();
	}

	/// <summary>
	/// Uploads the file only for contexts with blx.l2 set, no blw and a u1 that is not an sj2. An
	/// upload failure is reported through qn1.k and does not stop the refresh that follows.
	/// </summary>
	public void UploadSourcesIfNeeded(rq1 item)
	{
		w32 file = item.v;
		try
		{
			if ((blx?.l2 ?? false) && blw == null)
			{
				if (!(blx.v?.u1 is sj2))
				{
					m_StatusLog?.b_2("Uploading " + file.g + " to " + file.c + "...");
					if (!blx.v.j1(file.c, file.g, null))
						throw new Exception("Failed to upload " + file.g + " to " + file.c);
				}
			}
		}
		catch (Exception ex)
		{
			qn1.k(ex);
		}

		// m_RefreshingNodes makes a nested call made during the c2 refresh skip this whole block.
		// BeginRefresh here pairs with the EndRefresh in OnReplyReceived, which runs once the
		// reload started on the next line delivers a reply.
		if (!m_RefreshingNodes)
		{
			try
			{
				m_RefreshingNodes = true;
				base.e3.c2(n => (n as rq1)?.d?.a is ke);
			}
			finally
			{
				m_RefreshingNodes = false;
			}
			m_EditManager.BeginRefresh();
			LoadProjectStructure(false, false, 0);
		}
	}

	/// <summary>
	/// Every target is offered as a candidate. A target is preselected when one of its sources
	/// matches headerFile, compared without regard to case. Only the inner loop breaks, so a later
	/// matching target replaces an earlier one. A single candidate is always preselected. When
	/// headerFile is null the list stays empty and nothing is selected.
	/// </summary>
	public DiscoveredHeaderDirectoryAddContext[] GetSupportedAddContexts(string headerFile)
	{
		var targets = new List<object>();
		object selectedTarget = null;
		if (headerFile != null)
		{
			foreach (zh2 target in TargetNodes)
			{
				targets.Add(target);
				foreach (xs2 source in target.e.n1)
				{
					if (l(source.k).g.ToLower() == headerFile.ToLower())
					{
						j22.f.c("Found " + headerFile + " in the source file list for " + target.u + ".");
						selectedTarget = target;
						break;
					}
				}
			}
		}
		if (targets.Count == 1)
			selectedTarget = targets[0];
		return new DiscoveredHeaderDirectoryAddContext[] { new DiscoveredHeaderDirectoryAddContext.SpecificTarget(DiscoveredHeaderDirectoryAddContext.TargetType.CMakeTarget, targets.ToArray(), selectedTarget) };
	}

	public void AddIncludeDirectories(IEnumerable<AutoDiscoveredDirectory> directories, DiscoveredHeaderDirectoryAddContext context)
	{
		// Only a SpecificTarget context whose selected item is a zh2 can be used; the edit manager
		// writes the directories into that target relative to the source directory.
		zh2 target = (context as DiscoveredHeaderDirectoryAddContext.SpecificTarget)?.SelectedTarget as zh2;
		if (target == null)
			throw new Exception("Cannot add CMake include directory without a known target");
		m_EditManager.AddIncludeDirectories(target.e, m_SourceDirectory, directories);
	}

	/// <summary>
	/// The suffix is matched without regard to case, and the stored extra-file paths are resolved
	/// against the directory of base.k.
	/// </summary>
	public override string[] FindExtraFiles(string suffix)
	{
		string baseDirectory = Path.GetDirectoryName(base.k);
		return m_SettingsContainer.ProjectModeSettings.ExtraFiles.EnsureNotNull()
			.Where(f => f.EndsWith(suffix, StringComparison.InvariantCultureIgnoreCase))
			.Select(f => Path.Combine(baseDirectory, f))
			.ToArray();
	}

	/// <summary>
	/// Files from an r9 list rename themselves. Files under a target go through the edit manager so
	/// the CMake sources are rewritten; any other owner is rejected.
	/// </summary>
	public ni1 RenameSourceFile(dp<CMakeProject, ik.ImageIndex, o8.BuildTarget>.m file, string newName)
	{
		if (file.a is r9 fileList)
			return fileList.c(file, newName);
		if (file.a is zh2 target)
			return m_EditManager.RenameOrRemoveSource(target.e, file, newName);
		throw new NotSupportedException("Don't know how to rename a source file from " + file.a);
	}

	/// <summary>
	/// Checks the local disk when file.p is ef1.a or when no blw exists; otherwise blw is asked
	/// about the path.
	/// </summary>
	public bool FileExists(w32 file)
	{
		if (file.p == ef1.a || blw == null)
			return File.Exists(file.g);
		return blw.c(file.g);
	}

	public ni1 DeleteSourceFile(dp<CMakeProject, ik.ImageIndex, o8.BuildTarget>.m file)
	{
		if (file.a is r9 fileList)
		{
			fileList.h(file);
			return default(ni1);
		}
		// Deleting reuses the edit manager's rename path with a null new name.
		if (file.a is zh2 target)
			return m_EditManager.RenameOrRemoveSource(target.e, file, null);
		throw new NotSupportedException("Don't know how to delete a source file from " + file.a);
	}

	public void RaiseBuildRequested(o8.BuildTarget target, VisualGDB.ProjectEngine.VirtualProjectBuildType buildType, bool install = false, bool disconnectRawTerminal = false)
	{
		var args = new BuildRequestEventArgs() { Target = target, a = buildType, Install = install, DisconnectRawTerminal = disconnectRawTerminal };
		BuildRequested?.Invoke(this, args);
	}

	public bool HasSourceFile(dp<CMakeProject, ik.ImageIndex, o8.BuildTarget>.m file)
	{
		return file.a != null;
	}

	protected virtual ry CreateCodeModelProvider()
	{
		return new ry(this);
	}

	/// <summary>
	/// The edit manager is created through the virtual CreateCodeModelProvider before the settings
	/// are checked. A missing project GUID is generated once and saved right away so later loads
	/// keep the same id. Per-target settings are keyed by TargetID, with null mapped to "". The
	/// project starts in the loading state with a jp1 root and does not call CMake until a
	/// configuration becomes active.
	/// </summary>
	public CMakeProject(ik builtInIcons, VisualGDBProjectSettings2 settings) : base(settings)
	{
		SupportedObjectTypes = new Type[] { typeof(hr2), typeof(uk2) };
		SourceFilters = new NodeViewFactory();
		m_BuiltInIcons = builtInIcons;
		m_StartupTargetProperty = new StartupTargetProperty(this);
		m_EditManager = CreateCodeModelProvider();
		m_SettingsContainer = blv.Build as CMakeBuildSubsystemSettings;
		if (m_SettingsContainer == null)
			throw new Exception(blv.SavedFileName + " is not a CMake-based project");
		m_StatusLog = wn2.j2.h1?.g2_2(e6.b, true);
		base.b3 = new jp1(this);
		if ((m_SettingsContainer.ProjectModeSettings?.ProjectGUID ?? default(Guid)) == default(Guid))
		{
			if (m_SettingsContainer.ProjectModeSettings == null)
				m_SettingsContainer.ProjectModeSettings = new CMakeBuildSubsystemSettings.CMakeProjectModeSettings();
			m_SettingsContainer.ProjectModeSettings.ProjectGUID = Guid.NewGuid();
			blv.SaveOrThrow();
		}
		ProjectGuid = m_SettingsContainer.ProjectModeSettings.ProjectGUID;
		ProjectItemSettings = m_SettingsContainer.ProjectModeSettings.ProjectItemSettings;
		m_TargetSpecificSettings = m_SettingsContainer.ProjectModeSettings.TargetSpecificSettings.ToOverridingDictionary(x => x.TargetID ?? "", null);
		base.w1 = b21.g2<sh2>(CreateConfigurations());
		m_StatusLog?.b_2("Loaded " + blv.SavedFileName + ". Waiting for VS to set the active configuration...");
		UpdateProjectState(op2.d(rp2.c));
	}

	protected virtual sh2[] CreateConfigurations()
	{
		// Four configurations are built, and only Debug gets true as its third argument.
		sh2[] configurations = new bu[] { new bu(this, "Debug", true), new bu(this, "Release", false), new bu(this, "RelWithDebInfo", false), new bu(this, "MinSizeRel", false) };
		return configurations;
	}

	public void SetExtraFiles(SettingsFileList fileList)
	{
		m_SettingsContainer.ProjectModeSettings.ExtraFiles = fileList.Files.ToArray();
		l2();
	}

	public virtual IEnumerable<TreeItemBase> GetFileSources()
	{
		// Expects FileApiReply to be set; the second item lists the extra files relative to the
		// settings file's directory.
		return new TreeItemBase[] { FileApiReply.c, new SettingsFileList(Path.GetDirectoryName(blv.SavedFileName), m_SettingsContainer.ProjectModeSettings.ExtraFiles) };
	}

	/// <summary>
	/// Throws OperationCanceledException whatever the user answers, so the caller's operation
	/// always stops after the prompt.
	/// </summary>
	public static void ShowCMakeSourceLocationWarning()
	{
		if (qn1.x("Your CMake version does not report source locations for target-related statements. Many editing and navigation functions will not work. Do you want to see instructions on fixing this?", new object[0]))
			ql1.a(ql1.c.d);
		throw new OperationCanceledException();
	}

	/// <summary>
	/// The old node's c1 flag is cleared before the new one's is set. A null target clears the
	/// selection and stores zh2.v(null) as the main target.
	/// </summary>
	public void SetStartupTarget(zh2 target)
	{
		if (m_StartupTarget != null)
			m_StartupTarget.c1 = false;
		m_StartupTarget = target;
		m_SettingsContainer.MainCMakeTarget = zh2.v(target?.e);
		if (target != null)
			target.c1 = true;
		l2();
	}

	/// <summary>
	/// The deployment page is added only for remote projects.
	/// </summary>
	public xd1[] GetSolutionExplorerWrappers()
	{
		xd1[] result = new xd1[] { new xd1 { a = new SolutionExplorerPropertyWrapper(this), b = m_BuiltInIcons.b.b } };
		if (IsRemoteProject)
			result = result.AppendSlow(new xd1 { a = new DeploymentSettingsWrapper(this), b = m_BuiltInIcons.b.e }).ToArray();
		return result;
	}

	/// <summary>
	/// With a specific target, the build directory override is skipped for the Ninja generator. The
	/// target name is used unless BuildAllTargetsInSubdir is on, and a non-empty
	/// AlternateNameForBuilding wins even then. For example, target "app" with alternate name
	/// "app_all" builds "app_all". Install is taken from any BuildRequestEventArgs request, even
	/// one without a target.
	/// </summary>
	protected override IDELevelProjectInfoForBuilding CreateBuildInfo(sh2 configuration, wv2 request)
	{
		bu cfg = configuration as bu;
		if (cfg == null)
			throw new Exception("Invalid CMake configuration object");
		var ret = new IDELevelProjectInfoForBuilding();
		FillBuildProjectInfo(ret, cfg);
		ret.CMakeInfo.ReconfigureProjectCallback = ReconfigureForMissingMakefile;
		if (request is BuildRequestEventArgs buildRequest)
		{
			if (buildRequest.Target != null)
			{
				if (!(m_SettingsContainer.CMakeMakefileType == "Ninja"))
					ret.CMakeInfo.BuildDirectoryOverride = buildRequest.Target.v;
				if (!ProjectItemSettings.BuildAllTargetsInSubdir)
					ret.CMakeInfo.SpecificTargetName = buildRequest.Target.o1.name;
				if (m_TargetSpecificSettings.TryGetValue(zh2.f(buildRequest.Target), out var targetSettings) && !string.IsNullOrEmpty(targetSettings.AlternateNameForBuilding))
					ret.CMakeInfo.SpecificTargetName = targetSettings.AlternateNameForBuilding;
				ret.CMakeInfo.DisconnectRawTerminal = buildRequest.DisconnectRawTerminal;
			}
			ret.CMakeInfo.Install = buildRequest.Install;
		}
		return ret;
	}

	/// <summary>
	/// A build that ends while the project is in rp2.e queues a full reload, so a failed
	/// configuration gets another try.
	/// </summary>
	protected override void CleanUpAfterBuild()
	{
		(m_CMakeClient as ld2)?.a();
		if (base.i2.a == rp2.e)
			wn2.h1(() => LoadProjectStructure(false, false, 0), false);
	}

	/// <summary>
	/// Returns false, so the build runs, unless the CMake up-to-date check is enabled, the client
	/// is an ld2, the state is rp2.b, client.c(300) and client.b both succeed, and, for contexts
	/// with l2 set, the lg's h.a() also returns true.
	/// </summary>
	public bool IsUpToDate(bool full, sh2 configuration)
	{
		if (!m_SettingsContainer.ProjectModeSettings.ProjectItemSettings.UseCMakeUpToDateCheck)
			return false;
		ld2 client = m_CMakeClient as ld2;
		if (client == null || base.i2.a != rp2.b)
			return false;
		if (!client.c(300))
			return false;
		if (!client.b)
			return false;
		zx context = blx;
		if (context?.l2 == true)
		{
			if (((lg)context).h?.a() != true)
				return false;
		}
		return true;
	}

	public event EventHandler<wv2> BuildRequested;

	/// <summary>
	/// Non-bu configurations and re-selecting the current one are ignored, so a reload only happens
	/// on a real change.
	/// </summary>
	public void ChangeActiveConfiguration(sh2 config)
	{
		bu cfg = config as bu;
		if (cfg == null)
			return;
		if (m_ActiveTopLevelConfiguration == config)
			return;

		m_StatusLog?.b_2(blv?.SavedFileName + ": active configuration changed to " + cfg.b_2);
		m_ActiveTopLevelConfiguration = cfg;
		LoadProjectStructure(false, false, 0);
	}

	/// <summary>
	/// A null configuration leaves ret untouched. The install and staging prefixes come from the
	/// CMake cache, compared without regard to case, and the last matching entry wins. The
	/// per-source variable is set only when a startup target exists.
	/// </summary>
	protected virtual void FillBuildProjectInfo(IDELevelProjectInfoForBuilding ret, bu curConfiguration)
	{
		if (curConfiguration == null)
			return;

		ret.ConfigurationNameOverride = curConfiguration.b_2;
		ret.ExplicitPlatformName = curConfiguration.j;
		var cmakeInfo = new CMakeSpecificIDEInfo() { CurrentConfiguration = curConfiguration.f(m_SettingsContainer.ProjectModeSettings.ConfigurationNameCase) };
		ret.ProjectSpecificInfo = cmakeInfo;

		foreach (var v in CacheEntries.EnsureNotNull())
			if (v.a.ToUpper() == "CMAKE_INSTALL_PREFIX")
				cmakeInfo.InstallPrefix = v.b;
			else if (v.a.ToUpper() == "CMAKE_STAGING_PREFIX")
				cmakeInfo.StagingPrefix = v.b;

		if (m_StartupTarget != null)
		{
			var dict = new Dictionary<string, string> { [perSourceVariable] = ((dp<CMakeProject, ik.ImageIndex, o8.BuildTarget>)m_StartupTarget)?.v.c };
			ret.ExtraProjectVariables = VisualGDBProjectHelpers.PropertyDictionary.MakePropertyDictionary(dict);
		}
	}

	/// <summary>
	/// Re-enumerated from the root on every read, so callers get a fresh array that reflects the
	/// latest rebuild.
	/// </summary>
	public virtual zh2[] TargetNodes
	{
		get { return EnumerateTargets(base.b3).ToArray(); }
	}

	public CMakeBuildSubsystemSettings.CMakeProjectModeSettings CMakeModeSettings
	{
		get { return m_SettingsContainer.ProjectModeSettings; }
	}

	public dp<CMakeProject, ik.ImageIndex, o8.BuildTarget>.m[] ChildFileNodes
	{
		get { return base.b3.a_4.OfType<ke>().FirstOrDefault()?.c() ?? new dp<CMakeProject, ik.ImageIndex, o8.BuildTarget>.m[0]; }
	}

	/// <summary>
	/// Natvis files are all extra files, resolved against the settings file's directory, and they
	/// are set before the check for a missing target. The default working directory starts as t62.c
	/// of the debugged artifact path and becomes $(DeployDir) when that target is deployed
	/// remotely.
	/// </summary>
	protected virtual void FillDebugProjectInfo(IDELevelProjectInfoForDebugging ret, bu curConfiguration, zh2 dbg)
	{
		FillBuildProjectInfo(ret, curConfiguration);

		string launchDir = Path.GetDirectoryName(blv.SavedFileName);
		ret.AllNatvisFiles = m_SettingsContainer.ProjectModeSettings.ExtraFiles?.Select(x => Path.Combine(launchDir, x)).ToArray();

		if (dbg == null)
			throw new CMakeProjectException("No startup target defined for " + blv.SavedFileName + ". Please select a startup target via VisualGDB Project Properties");

		var targetSettings = m_TargetSpecificSettings.GetOrDefault(dbg.l);

		string mainCMakeEXEMode = t62.c(((dp<CMakeProject, ik.ImageIndex, o8.BuildTarget>)dbg).v.c);
		if (IsRemoteProject || m_SettingsContainer.ProjectModeSettings.SetLDLibraryPathFromDependentArtifacts)
		{
			// Collects the transitive dependencies by repeating a pass over a snapshot until the
			// set stops growing. For a chain dbg -> libA -> libB, the first pass adds libA, the
			// second adds libB, and the third adds nothing and ends the loop.
			var dependencies = new HashSet<o8.BuildTarget> { dbg.e };
			int count;
			do
			{
				count = dependencies.Count;
				foreach (var t in dependencies.ToArray())
					foreach (o8.p dependency in (t.cwi?.a).EnsureNotNull())
						if (dependency.a != null)
							dependencies.Add(dependency.a);
			} while (dependencies.Count != count);

			if (IsRemoteProject)
			{
				ret.FirstDependentArtifactIsPrimaryTarget = true;
				// The deployment directory falls back from the project setting to blx.u1.j2 and
				// then to /tmp.
				ret.DeploymentDirectory = m_SettingsContainer.ProjectModeSettings.DeploymentDirectory ?? blx?.u1?.j2 ?? "/tmp";
			}

			List<string> nmw = new List<string>();
			foreach (zh2 obj in TargetNodes)
			{
				var oldTargetSettings = m_TargetSpecificSettings.GetOrDefault(obj.l);
				// A target is handled when its settings ask for deployment even if nothing
				// references it, or when it is in the dependency set of the debugged target.
				if (oldTargetSettings.Deployment.DeployIfNotSpecificallyReferenced || dependencies.Contains(obj.e))
				{
					if (IsRemoteProject)
					{
						var item = new DependentArtifact()
						{
							BuildHost = blx.m2,
							DeploymentHost = blx.m3,
						};
						DebugOnlyTarget debugOnlyTarget;
						// Debug-only targets, those with c1 set, are never deployed and keep their
						// path on both sides, because their artifact already exists where it will
						// be run.
						if ((debugOnlyTarget = obj.e.c1) != null)
						{
							item.DeploymentCondition = RemoteDebugSubsystemSettings.DeploymentCondition.Never;
							item.BuildPath = item.DeploymentPath = debugOnlyTarget.Path;
						}
						else
						{
							item.DeploymentCondition = oldTargetSettings.Deployment.Mode;
							item.BuildPath = ((dp<CMakeProject, ik.ImageIndex, o8.BuildTarget>)obj).v.c;
							// Without a per-target path, the template is $(DeployDir)/%(FileName),
							// and %(FileName) is replaced by obj's v.h; a v.h of libfoo.so gives
							// $(DeployDir)/libfoo.so.
							item.DeploymentPath = (oldTargetSettings.Deployment.Path ?? "$(DeployDir)/%(FileName)").Replace("%(FileName)", ((dp<CMakeProject, ik.ImageIndex, o8.BuildTarget>)obj).v.h);
						}
						// The debugged target goes to index 0 to satisfy
						// FirstDependentArtifactIsPrimaryTarget. Only the other targets'
						// deployment paths are collected for the library search path.
						if (obj == dbg)
						{
							ret.DependentArtifacts.Insert(0, item);
							mainCMakeEXEMode = "$(DeployDir)";
						}
						else
						{
							nmw.Add(item.DeploymentPath);
							ret.DependentArtifacts.Add(item);
						}
						if (!oldTargetSettings.Deployment.DoNotDeployVersionedBinaries)
						{
							// Each entry of obj.e.g becomes an extra artifact with the same
							// deployment condition, named after t62.a of that entry.
							foreach (var tt in obj.e.g.EnsureNotNull())
							{
								var alt = item.Clone();
								alt.BuildPath = tt;
								alt.DeploymentPath = (oldTargetSettings.Deployment.Path ?? "$(DeployDir)/%(FileName)").Replace("%(FileName)", t62.a(tt));
								ret.DependentArtifacts.Add(alt);
							}
							// Entries of obj.e.p are added only when l2 is not set on the context
							// and the file exists on the local disk. They are never deployed, and
							// any exception from one entry just skips that entry.
							foreach (var f in obj.e.p.EnsureNotNull())
							{
								try
								{
									if (!blx.l2 && File.Exists(f))
									{
										var alt = item.Clone();
										alt.DeploymentCondition = RemoteDebugSubsystemSettings.DeploymentCondition.Never;
										alt.BuildPath = f;
										alt.DeploymentPath = (oldTargetSettings.Deployment.Path ?? "$(DeployDir)/%(FileName)").Replace("%(FileName)", t62.a(f));
										ret.DependentArtifacts.Add(alt);
									}
								}
								catch
								{
								}
							}
						}
					}
					else if (obj != dbg)
						nmw.Add(((dp<CMakeProject, ik.ImageIndex, o8.BuildTarget>)obj).v.c);
				}
			}

			if (m_SettingsContainer.ProjectModeSettings.SetLDLibraryPathFromDependentArtifacts)
				ret.ExtraLibrariesForLDLibraryPath = nmw.ToArray();
		}

		// Fills in the working directory only when the target settings leave it empty, so a value
		// set by the user is kept.
		if (targetSettings.Debug.WorkingDirectory.IsNullOrEmpty())
			targetSettings.Debug.WorkingDirectory = mainCMakeEXEMode;

		var dict = new Dictionary<string, string>
		{
			[perSourceVariable] = ((dp<CMakeProject, ik.ImageIndex, o8.BuildTarget>)dbg).v.c,
			[targetArgsVariable] = targetSettings.Debug.Arguments,
			[targetLaunchDirVariable] = targetSettings.Debug.WorkingDirectory
		};
		ret.ExtraProjectVariables = VisualGDBProjectHelpers.PropertyDictionary.MakePropertyDictionary(dict);
	}

	public string TranslatePath(string path)
	{
		return blx?.d.a_2(path) ?? path;
	}

	protected virtual void OnBuildInfoPrepared(ki1.a directories, de log)
	{
	}

	/// <summary>
	/// Rebuilds everything for the active configuration and starts CMake. Without an active
	/// configuration it returns at once. Any exception in the synchronous part is stored and moves
	/// the project to rp2.e. The old client is disposed first, and OnReplyReceived compares the
	/// reply's sender with the current client, so replies from a replaced client are ignored.
	/// </summary>
	public void LoadProjectStructure(bool deleteBuildDirectory, bool sourcesUploaded = false, int debuggerPort = 0)
	{
		try
		{
			bu configuration = m_ActiveTopLevelConfiguration;
			if (configuration == null)
				return;

			m_CMakeClient?.Dispose();
			m_CMakeClient = null;
			m_StatusLog?.a_2();
			RecreateProjectContext(configuration);
			i(m_BuildLogger);
			m_BuildDirectory = ((lg)blx)?.r;
			Directory.CreateDirectory(m_BuildDirectory);
			var ordering = new cu(ProjectItemSettings.RedundantTargetMode, ProjectItemSettings.SortTargetsByName);
			var replyParser = new rw1(m_BuildDirectory, ordering, blx);
			// The parser may already find a reply in the build directory; when it finds none, the
			// previous FileApiReply is kept so the tree does not go empty while CMake runs.
			FileApiReply = replyParser.e() ?? FileApiReply;

			ki1 buildSubsystem = blx.i1<ki1>(false);
			if (buildSubsystem == null)
				throw new Exception("Failed to obtain CMake build subsystem");

			ki1.a directories = buildSubsystem.g(blx, true);
			bool isCygwin = blx.h()?.IsCygwin ?? false;
			// Only local, non-Cygwin builds turn their source and build directories into absolute
			// local paths.
			if (!blx.l2 && !isCygwin)
			{
				directories.cdg = Path.GetFullPath(directories.cdg);
				directories.h = Path.GetFullPath(directories.h);
			}
			m_BuildDirectories = directories;
			m_SourceDirectory = directories.cdg;
			OnBuildInfoPrepared(directories, m_BuildLogger);

			if (debuggerPort == 0)
				UpdateProjectState(new op2(rp2.c, new VisualGDB.Common_GUI.WPF.BasicStatusMessage("Loading project structure...", -1d)));
			else
				UpdateProjectState(new op2(rp2.c, (VisualGDB.Common_GUI.WPF.BasicStatusMessage)null));

			if (deleteBuildDirectory)
			{
				m_BuildLogger?.c_2("Deleting " + directories.h + "...", false, null);
				blx.v.p(directories.h);
			}

			// Server mode gets every -D argument from the configured CMake command line, after
			// macro expansion, followed by the directory-level definitions. The generator falls
			// back to the global default when the project sets none.
			var serverArguments = new co1.b1()
			{
				d = directories.cdg,
				a = directories.h,
				e = oq1.p(blx.d.a_2(m_SettingsContainer.CMakeCommand.Arguments))
					.Where(arg => arg.StartsWith("-D"))
					.Select(arg => ki1.a.f.d(arg))
					.Concat(directories.b)
					.Select(v => v.c(false))
					.ToArray(),
				b = m_SettingsContainer.CMakeMakefileType ?? wn2.j2.u_2.CMake.DefaultCMakeGenerator,
				c = debuggerPort
			};

			CommandLineAction action = buildSubsystem.t(blx, directories, true);
			if (!blx.l2 && !isCygwin)
				action.Command = wn2.e3(wn2.s1.b, false);

			// The key pairs the build host with the CMake command. When the file API once gave no
			// reply for this exact pair, the key was saved to CMakeWithoutFileAPI.xml, and in Auto
			// mode a matching key switches to server mode. Any other pair, or no saved key, uses
			// the file API. A fallback file that cannot be read is ignored.
			vc2 commandKey = new vc2 { b = blx.m2, a = action.Command };
			string fallbackFile = Path.Combine(m_BuildDirectory, "CMakeWithoutFileAPI.xml");
			try
			{
				if (!m_ServerModeFallbackKey.HasValue && File.Exists(fallbackFile))
					m_ServerModeFallbackKey = XmlTools.LoadObject<vc2>(fallbackFile, new Type[0]);
			}
			catch
			{
			}

			VisualGDBSettings.CMakeAPIType apiType = wn2.j2.u_2.CMake.CMakeAPI;
			if (apiType == VisualGDBSettings.CMakeAPIType.Auto)
			{
				if (m_ServerModeFallbackKey.HasValue && m_ServerModeFallbackKey.Value.Equals(commandKey))
					apiType = VisualGDBSettings.CMakeAPIType.ServerAPI;
				else
					apiType = VisualGDBSettings.CMakeAPIType.FileAPI;
			}

			if (apiType == VisualGDBSettings.CMakeAPIType.FileAPI)
			{
				if (debuggerPort != 0)
					action.AppendArguments("--debug-server-port=" + debuggerPort);
				string workingDirectory = action.WorkingDirectory;
				if (isCygwin)
					blx?.a?.AdjustCommandLineAction(action, VisualGDB.Wizard.Toolchains.CygwinShellMode.InteractiveBash);
				// The file-API client runs the command action in its original working directory,
				// which is captured before the Cygwin adjustment; the last argument says whether a
				// debugger port was requested.
				m_CMakeClient = new e7(new bt(blx.v, action, workingDirectory), replyParser, base.s1, serverArguments.c != 0);
			}
			else
			{
				sh1 runner;
				// Server mode picks the runner by where CMake runs: on the remote host through
				// blx.v, in the Cygwin location, or locally. Automatic reload is turned off when
				// reloading is disabled or the AutoRefreshProject setting is off.
				if (blx.l2)
					runner = new va2(blx.v, action.Command, action.Environment);
				else if (isCygwin)
					runner = new en(blx.h().Location, action.Command, action.Environment);
				else
					runner = new h6(action.Command, action.Environment);
				m_CMakeClient = new co1(runner, serverArguments, blx.l2, replyParser) { i = m_DisableAutomaticProjectReload || !ProjectItemSettings.AutoRefreshProject };
			}

			m_CMakeClient.a1_2 += (text, isError, command) => m_BuildLogger?.c_2(text, isError, command);
			// A status without b and with a non-empty d is shown with its two numbers; any other
			// status clears the display.
			m_CMakeClient.v_2 += (sender, status) => wn2.h1(() =>
			{
				if (!status.b && !string.IsNullOrEmpty(status.d))
				{
					wn2.j2.h1?.p1_2("CMake: " + status.d, status.a, status.c);
					return;
				}
				wn2.j2.h1?.p1_2(null, 0, 0);
			}, false);
			m_CMakeClient.i_2 += (sender, failure) => ReportException(failure.a);
			replyParser.s += (sender, failure) =>
			{
				// An xb1 failure means the file API gave no reply. The key is remembered and saved
				// so that the reload queued here, and later loads in Auto mode, use server mode.
				if (failure.a is xb1)
				{
					m_ServerModeFallbackKey = commandKey;
					XmlTools.SaveObject(commandKey, fallbackFile, new Type[0]);
					m_BuildLogger?.c_2("No reply via CMake file API. Restarting CMake in server mode...", false, null);
					wn2.h1(() => LoadProjectStructure(false, false, 0), false);
					return;
				}

				// The warning about an old CMake build is shown at most once per project, and only
				// for remote or Cygwin builds.
				if (failure.b && !m_OldCMakeWarningShown)
				{
					if ((blx?.l2 ?? false) | isCygwin)
					{
						m_OldCMakeWarningShown = true;
						wn2.h1(() =>
						{
							if (qn1.x("Looks like you are using an old CMake build (" + failure.c + ") that does not support CMake Server Mode. The Advanced CMake Project Subsystem requires requires at least CMake 3.8 (3.10+ is recommended for 2-way synchronization). Show more details?", new object[0]))
								ql1.a(ql1.c.d);
						}, false);
					}
				}

				// On the first failure of a remote load, the sources are uploaded and the load is
				// repeated with sourcesUploaded set to true, so a second failure is reported
				// instead of looping. Local loads, where the upload returns false, go straight to
				// the failed state.
				new Thread(() =>
				{
					try
					{
						if (!sourcesUploaded && UploadSourcesForServerMode())
							wn2.h1(() => LoadProjectStructure(false, true, 0), false);
						else
						{
							m_LastError = failure.a;
							wn2.h1(SetFailedState, false);
						}
					}
					catch (Exception ex)
					{
						m_LastError = ex;
						wn2.h1(SetFailedState, false);
					}
				}).Start();
			};
			replyParser.t += OnReplyReceived;
			m_CMakeClient.d_2(null, false);
		}
		catch (Exception ex)
		{
			m_LastError = ex;
			UpdateProjectState(op2.d(rp2.e));
		}
	}

	/// <summary>
	/// A null configuration leaves the current context in place. Otherwise the old context is
	/// disposed before the new one replaces blx.
	/// </summary>
	private void RecreateProjectContext(bu configuration)
	{
		if (configuration == null)
			return;
		var info = new IDELevelProjectInfoForBuilding();
		FillBuildProjectInfo(info, configuration);
		blx?.Dispose();
		blx = CreateProjectContext(info);
	}

	/// <summary>
	/// Each new context also gets a fresh configure logger, and the previous one is disposed. If a
	/// toolchain is set without an ID, the ID is resolved and stored. If the context's a is null
	/// while it has a toolchain ID, a lookup is done and any different key is stored. In both cases
	/// a new context with q41.e is built so that it sees the updated toolchain.
	/// </summary>
	private zx CreateProjectContext(IDELevelProjectInfoForBuilding info)
	{
		m_BuildLogger?.Dispose();
		m_BuildLogger = wn2.j2.h1.b1_2(new ql2(AdvancedBuildLogSinkRequestType.Configure, blv, base.k));
		zx context = new zx(blv, wn2.j2.k1, null, zx.r2.f, q41.b, info);
		var toolchainSettings = blv.Build as BuildSubsystemSettingsWithToolchain;
		if (toolchainSettings?.Toolchain != null && toolchainSettings.ToolchainID.ID == null)
		{
			toolchainSettings.ToolchainID = wn2.w1.h1.q(context.m2, toolchainSettings.Toolchain, context.f2);
			base.n1();
			context = new zx(blv, wn2.j2.k1, null, zx.r2.f, q41.e, info);
		}
		if (context.a == null && context.w2.ID != null)
		{
			ToolchainKey key = wn2.w1.h1.b1(context.w2, context.m2, context.f2, null, null);
			if (!key.Equals(context.w2))
			{
				toolchainSettings.ToolchainID = key;
				base.n1();
				context.c1<xs1>()?.a(key);
			}
			context = new zx(blv, wn2.j2.k1, null, zx.r2.f, q41.e, info);
		}
		return context;
	}

	protected virtual void OnProjectContextChanged(zx context, ki1.a directories, rp2 state)
	{
	}

	/// <summary>
	/// Does anything only for contexts with l2 set, and returns true after the upload even though
	/// the upload's result is discarded.
	/// </summary>
	private bool UploadSourcesForServerMode()
	{
		if (blx?.l2 != true)
			return false;
		m_BuildLogger?.c_2("Uploading sources to the build machine to initialize CMake Server...", false, null);
		var info = new IDELevelProjectInfoForBuilding();
		FillBuildProjectInfo(info, ActiveConfiguration);
		using (by uploader = new by(blv, wn2.j2.k1, info, m_BuildLogger?.e_2))
			uploader.a.a_2(false, out bool _);
		return true;
	}

	private void SetFailedState()
	{
		UpdateProjectState(op2.d(rp2.e));
	}

	/// <summary>
	/// After the client is stopped, the project is put into rp2.e, which also lets
	/// CleanUpAfterBuild reload it after the next build.
	/// </summary>
	public void StopBuildSession()
	{
		if (m_CMakeClient != null)
		{
			m_CMakeClient.Dispose();
			m_CMakeClient = null;
		}
		UpdateProjectState(op2.d(rp2.e));
	}

	/// <summary>
	/// Only targets of type UTILITY are excluded; a null target counts as not being a utility
	/// target.
	/// </summary>
	protected virtual bool IsNonUtilityTarget(o8.BuildTarget target)
	{
		if (target?.o1.type == "UTILITY")
			return false;
		return true;
	}

	/// <summary>
	/// Fills in each target's header lists. Resource directories from the target settings become
	/// regex tasks. An extension task is added unless the discovery mode, the per-target value or
	/// else the project default, is None or Unspecified. The directory cache is shared by all
	/// targets, so a directory is listed once for each recursion mode. A failure in one target is
	/// logged and the next target is still processed.
	/// </summary>
	private void DiscoverHeaders(o8 solution)
	{
		if (solution == null)
			return;

		var directoryContents = new Dictionary<DirectoryKey, string[]>();
		using (j22.f.b("Locating headers for CMake targets...", -1))
		{
			foreach (o8.BuildTarget target in solution.l)
			{
				try
				{
					if (!IsNonUtilityTarget(target))
						continue;

					var tasks = new List<HeaderDiscoveryBase>();
					ExtensionHeaderDiscovery userTask = null;
					var resolver = new PathResolver(target.w, ItemPatternSet.b);
					var mode = CMakeModeSettings.DefaultHeaderDiscoveryMode;
					string[] alternateDirectories = null;
					if (m_TargetSpecificSettings.TryGetValue(zh2.f(target), out var settings))
					{
						alternateDirectories = settings.AlternateHeaderDirectories;
						if (settings.HeaderDiscoveryMode != CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode.Unspecified)
							mode = settings.HeaderDiscoveryMode;

						foreach (var resourceDirectory in settings.ResourceDirectories.EnsureNotNull())
							tasks.Add(new RegexHeaderDiscovery(resolver, resourceDirectory, target));
					}

					if (mode != CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode.None && mode != CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode.Unspecified)
					{
						// With no alternate directories, the resolver's b is scanned; otherwise
						// each alternate entry is resolved through resolver.a.
						if (alternateDirectories == null || alternateDirectories.Length == 0)
							alternateDirectories = new string[] { resolver.b };
						else
							alternateDirectories = alternateDirectories.Select(x => resolver.a(x)).ToArray();
						tasks.Add(userTask = new ExtensionHeaderDiscovery(resolver, alternateDirectories, mode == CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode.HeaderDirectoryAndSubdirectories, CMakeModeSettings.HeaderExtensions ?? HeaderFileExtensions.Split(new char[] { ';' })));
					}

					foreach (var task in tasks)
					{
						foreach (string dir in task.Directories)
						{
							// Without blw, each directory is mapped to a local path and scanned on
							// disk, and directories that cannot be mapped or do not exist are
							// skipped. With blw, the listing comes from blw: recursively through
							// r, or otherwise through a single c_2 query.
							if (blw == null)
							{
								string localDir = blx.v3.GDBSourcePathToLocalSourcePath(dir, blx.d, blx.l2, false);
								if (localDir != null && Directory.Exists(localDir))
								{
									var key = new DirectoryKey { DirectoryPath = localDir, Recursive = task.Recursive };
									foreach (string file in directoryContents.GetOrInsert(key, k => Directory.GetFiles(k.DirectoryPath, "*", k.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)))
									{
										if (task.MatchesFile(file))
										{
											string relativePath = vq1.i(localDir, file, false);
											task.Found.Add(task.Resolver.c(t62.d(dir, relativePath)));
										}
									}
								}
							}
							else
							{
								xs2[] found;
								if (task.Recursive)
								{
									var key = new DirectoryKey { DirectoryPath = dir, Recursive = true };
									found = directoryContents.GetOrInsert(key, k => blw.r(k.DirectoryPath))
										.Where(f => task.MatchesFile(f))
										.Select(f => task.Resolver.c(f))
										.ToArray();
								}
								else
								{
									var key = new DirectoryKey { DirectoryPath = dir, Recursive = false };
									found = directoryContents.GetOrInsert(key, k => blw.c_2(new string[] { blw.i1 + "/" + k.DirectoryPath })[0].a.EnsureNotNull().ArraySelect(entry => entry.a))
										.Where(f => task.MatchesFile(f))
										.Select(f => task.Resolver.c(t62.d(dir, f)))
										.ToArray();
								}
								task.Found.AddRange(found);
							}
						}
					}

					// The user task's results replace target.t only when it found at least one
					// file, so an empty scan keeps the earlier list; r1 is always replaced with
					// the regex results.
					int? userFileCount = userTask?.Found?.Count;
					if ((userFileCount ?? 0) > 0)
						target.t = userTask.Found.ToArray();
					target.r1 = tasks.OfType<RegexHeaderDiscovery>().Select(t => t.ToResourceLocation()).ToArray();
				}
				catch (Exception ex)
				{
					j22.f.d(ex, "failed to discover headers for " + target.o1.name);
				}
			}
		}
	}

	/// <summary>
	/// Header discovery runs before the hand-off, on whatever thread raised the event. The rest
	/// goes through wn2.h1. Replies whose sender is not the current client's y_2 are dropped. A
	/// reply with reply.b.m set moves to rp2.e, and any other reply moves to rp2.b. EndRefresh
	/// closes the refresh opened by UploadSourcesIfNeeded.
	/// </summary>
	private void OnReplyReceived(object sender, qm2 reply)
	{
		try
		{
			DiscoverHeaders(reply?.b);
		}
		catch (Exception ex)
		{
			j22.f.d(ex, "failed to discover headers for targets");
		}

		wn2.h1(() =>
		{
			try
			{
				if (!ReferenceEquals(sender, m_CMakeClient?.y_2))
					return;
				if (reply.b?.m != null)
					base.i2 = new op2(rp2.e, true);
				else
					base.i2 = new op2(rp2.b, true);
				FileApiReply = reply;
				m_EditManager.EndRefresh();
				UpdateProjectState();
			}
			catch (Exception ex)
			{
				m_LastError = ex;
				UpdateProjectState(op2.d(rp2.e));
			}
		}, false);
	}

	/// <summary>
	/// The client is disposed before the contexts and logs it writes to, and the edit manager last.
	/// </summary>
	public void Dispose()
	{
		m_StatusLog?.b_2("Shutting down CMake project for " + blv.SavedFileName + "...");
		m_CMakeClient?.Dispose();
		m_BuildLogger?.Dispose();
		m_BuildLogger = null;
		blw?.Dispose();
		blx?.Dispose();
		m_StatusLog?.Dispose();
		m_EditManager.Dispose();
	}

	public bool CanReloadIncrementally()
	{
		return false;
	}

	public void HandleSourceFileChanged(string path)
	{
	}

	/// <summary>
	/// Copies the in-memory item settings and the per-target dictionary back into the settings
	/// object before k2 runs, so edits made through the wrappers and y2_2 are included.
	/// </summary>
	void s6.e_8(string fileName, bool flag)
	{
		m_SettingsContainer.ProjectModeSettings.ProjectItemSettings = ProjectItemSettings;
		m_SettingsContainer.ProjectModeSettings.TargetSpecificSettings = m_TargetSpecificSettings.Values.ToArray();
		k2(fileName, flag);
	}

	public bool IsBuildConfiguration(sh2 cfg)
	{
		return cfg is bu;
	}

	public bu ActiveConfiguration
	{
		get { return m_ActiveTopLevelConfiguration; }
	}

	/// <summary>
	/// Calls StartDebugSession with no specific target and launchOption false.
	/// </summary>
	public void SetActiveConfiguration(sh2 configuration, bool inNewThread)
	{
		StartDebugSession(configuration, inNewThread, false, null);
	}

	public sealed override IDELevelProjectInfoForDebugging GetDebugProjectInfo()
	{
		var ret = new IDELevelProjectInfoForDebugging();
		FillDebugProjectInfo(ret, ActiveConfiguration, m_StartupTarget);
		return ret;
	}

	/// <summary>
	/// When the configuration is not a bu, cfg is null and FillBuildProjectInfo leaves the build
	/// fields empty. The debug info is filled first, so a missing startup target throws before any
	/// settings prompt. Both prompts only change the saved launch settings when the user agrees.
	/// </summary>
	internal void StartDebugSession(sh2 configuration, bool inNewThread, bool launchOption, zh2 onlySpecificTarget)
	{
		bu cfg = configuration as bu;
		var ret = new IDELevelProjectInfoForDebugging();
		if (base.b_6)
		{
			base.n1();
			base.b_6 = false;
		}
		FillDebugStartupTarget(onlySpecificTarget, cfg, ret);
		if (blv.Debug is DirectDebugSubsystemSettingsBase directSettings)
		{
			var gdbSettings = directSettings.LaunchGDBSettings as VisualGDBProjectHelpers.GDBLaunchParametersWithMainEXE;
			// Only asks when a debugged program is set to something other than the two target
			// macros and the launch settings are not Python-based.
			if (gdbSettings != null && gdbSettings.DebuggedProgram != null && gdbSettings.DebuggedProgram != "$(TargetPath)" && gdbSettings.DebuggedProgram != "$(SelectedCMakeTarget)" && !(gdbSettings is VisualGDBProjectHelpers.GDBLaunchParametersPython) && qn1.y("The project debug settings are not configured to debug the startup or selected target. Do you want to fix the debug settings?", new object[0]))
			{
				gdbSettings.DebuggedProgram = "$(TargetPath)";
				base.n1();
			}

			if (directSettings.LaunchGDBSettings is VisualGDBProjectHelpers.GDBLaunchParametersNewInstance proGDBSettings)
			{
				if (proGDBSettings.WorkingDirectory != "$(SelectedCMakeTargetLaunchDir)" || proGDBSettings.ProgramArguments != "$(SelectedCMakeTargetArgs)")
				{
					if (qn1.y("The project debug settings are not configured to inherit the per-target working directory/program arguments specified via VS Properties. Do you want to fix the debug settings?", new object[0]))
					{
						proGDBSettings.WorkingDirectory = "$(SelectedCMakeTargetLaunchDir)";
						proGDBSettings.ProgramArguments = "$(SelectedCMakeTargetArgs)";
						l2();
						base.n1();
					}
				}
			}
		}
		var launchOptions = new GDBSessionLaunchOptions() { MainSettingsFile = new ProjectSettingsFileInfo(blv.SavedFileName), ProjectInfo = ret };

		// On a new thread, any exception is shown through wn2.h1; cancellation skips the failure
		// window.
		if (inNewThread)
		{
			new Thread(() =>
			{
				xi2 launcher = null;
				try
				{
					using (launcher = new xi2(blv, wn2.j2.k1, launchOptions, null, true))
					{
						var monitor = new st1();
						launcher.b.j = monitor;
						launcher.a(monitor);
					}
				}
				catch (Exception ex)
				{
					wn2.h1(() =>
					{
						qn1.g(ex);
						if (!(ex is OperationCanceledException))
							wn2.u(new VisualGDB.GUI.WPF.DebuggingFailedWindow(ex, launcher?.b));
					}, false);
				}
			}).Start();
			return;
		}
		wn2.j2.h1.o2(launchOptions, launchOption);
	}

	/// <summary>
	/// An explicit target wins over the startup target. With Python launch settings, the first
	/// enumerated target is used; First throws when there are none. Any other case without a target
	/// throws CMakeProjectException.
	/// </summary>
	protected virtual void FillDebugStartupTarget(zh2 target, bu configuration, IDELevelProjectInfoForDebugging ret)
	{
		zh2 dbg = target ?? m_StartupTarget;
		if (dbg == null)
		{
			if ((blv.Debug as DirectDebugSubsystemSettingsBase)?.LaunchGDBSettings is VisualGDBProjectHelpers.GDBLaunchParametersPython)
				dbg = EnumerateTargets(base.b3).First();
		}
		if (dbg == null)
			throw new CMakeProjectException("No startup target defined for CMake project. Please define a startup target by right-clicking on it.");
		FillDebugProjectInfo(ret, configuration, dbg);
	}

	public void OnConfigurationSelected(sh2 configuration)
	{
	}

	public CMakeBuildSubsystemSettings.CMakeProjectModeSettings.CMakeProjectItemSettings ProjectItemSettings { get; private set; }

	public NodeViewFactory SourceFilters { get; protected set; }

	public override w32 ProjectFileDescriptor
	{
		get { return l(m_SourceDirectory); }
	}

	internal qm2 FileApiReply { get; set; }

	/// <summary>
	/// An empty or null path gives null, which the merge in UpdateProjectState filters out. c1
	/// marks the result as debug-only, so later merges strip it and FillDebugProjectInfo never
	/// deploys it. Its directory is t62.c of the path, or "/" when that is empty.
	/// </summary>
	private o8.BuildTarget CreateDebugOnlyTarget(o8.i project, DebugOnlyTarget target)
	{
		if (string.IsNullOrEmpty(target?.Path))
			return null;
		string directory = t62.c(target.Path).ReplaceIfNullOrEmpty("/");
		var model = new am.Message.Reply.CodeModel.Target
		{
			buildDirectory = directory,
			sourceDirectory = directory,
			type = "EXECUTABLE",
			name = t62.a(target.Path),
			fullName = t62.a(target.Path),
			artifacts = new string[] { target.Path }
		};
		return new o8.BuildTarget(project, model) { c1 = target, o = target.Path };
	}

	public op1 GetStatusLog(bool create = true)
	{
		return wn2.j2.h1?.g2_2(e6.b, create);
	}

	public override string ActiveConfigurationName
	{
		get { return m_ActiveTopLevelConfiguration?.b_2; }
	}

	public bool IsRemoteProject
	{
		get { return blx?.a3 ?? false; }
	}

	public RemoteHostSettings BuildHostSettings
	{
		get { return blx.m2; }
	}

	/// <summary>
	/// Null when there is no reply or cache. Entries without a name are dropped, so
	/// FillBuildProjectInfo can call ToUpper on every name.
	/// </summary>
	public tb[] CacheEntries
	{
		get
		{
			CMakeFileAPIModel.Cache cache = FileApiReply?.a;
			if (cache?.entries == null)
				return null;
			return cache.entries.Select(e => new tb { a = e.name, b = e.value }).Where(e => e.a != null).ToArray();
		}
	}

	public override SccInformation SourceControlInfo
	{
		get { return CMakeModeSettings.SourceControl; }
		set
		{
			CMakeModeSettings.SourceControl = value;
			l2();
		}
	}

	public Type DebugSettingsType
	{
		get { return null; }
	}

	sg<o8.BuildTarget> wi2<o8.BuildTarget>.d
	{
		get { return m_EditManager; }
	}

	public ItemPatternSet SourceMappingMode
	{
		get { return ItemPatternSet.c; }
	}

	public zp1 SourceViewOptions
	{
		get { return new zp1() { c = ProjectItemSettings.SortSourcesByName, b = ProjectItemSettings.FoldSingleItemPathLevels }; }
	}

	public override c91 g4_2()
	{
		return new c91(base.e2, null, GetPropertyEditingInfo(), false, null, q41.b);
	}

	/// <summary>
	/// An explicit relative path is simply appended to target.w. Otherwise, when guessing is
	/// allowed, the distinct t62.c values of the source paths are used. One value is combined with
	/// target.w. Several values pass when every longer one starts with the shortest, as with "src",
	/// "src/a" and "src/b", which give "src". Any other case, or an exception, gives target.w.
	/// </summary>
	public virtual string ResolveComponent(o8.BuildTarget target, string relativePath, bool guessFromSources)
	{
		if (!relativePath.IsNullOrEmpty())
			return target.w + "/" + relativePath;
		if (!guessFromSources)
			return target.w;
		try
		{
			string[] directories = target.n1.Select(s => t62.c(s.d)).Distinct().ToArray();
			if (directories.Length == 1)
				return t62.d(target.w, directories[0]);
			if (directories.Length > 1)
			{
				string[] sorted = directories.OrderBy(d => d.Length).ToArray();
				if (sorted.Skip(1).FirstOrDefault(d => !d.StartsWith(sorted[0])) == null)
					return t62.d(target.w, sorted[0]);
			}
		}
		catch
		{
		}
		return target.w;
	}

	/// <summary>
	/// For build targets this always returns true. The root folder is created and stored only when
	/// create is set, and a missing settings entry is created under the target's id.
	/// </summary>
	public override bool y2_2(yl2 item, out VirtualSourceFolder folder, bool create = false)
	{
		if (item is o8.BuildTarget target)
		{
			if (m_TargetSpecificSettings.TryGetValue(zh2.f(target) ?? "", out var settings))
			{
				folder = settings.RootVirtualSourceFolder;
				if (folder == null & create)
					folder = settings.RootVirtualSourceFolder = new VirtualSourceFolder();
			}
			else if (create)
				m_TargetSpecificSettings[zh2.f(target)] = new CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings() { RootVirtualSourceFolder = (folder = new VirtualSourceFolder()), TargetID = zh2.f(target) };
			else
				folder = null;
			return true;
		}
		return base.y2_2(item, out folder, create);
	}

	public override string f2_2(object item)
	{
		if (item is dp<CMakeProject, ik.ImageIndex, o8.BuildTarget>.m node)
			return node.b;
		return base.f2_2(item);
	}

	/// <summary>
	/// Reads the file's lines from k1 first and falls back to e2. The line is picked by entry.d,
	/// and a missing line throws.
	/// </summary>
	public ISymbolFindResultsNode CreateSymbolFindResult(cz entry)
	{
		w32 file = l(entry.e);
		al2 location = file.e();
		if (!location.d)
			throw new Exception("Backtrace entry contains no path");
		string[] lines = base.e3.k1(location)?.e ?? base.e3.e2(location, false)?.f_2;
		if (lines == null)
			throw new Exception("Failed to open " + location);
		string line = lines.TryGet(entry.d) ?? throw new Exception(string.Format("No line {0} in {1}", entry.f, location));
		return new SymbolSearchResult(entry, file, line);
	}

	/// <summary>
	/// The finally block requests a reload even when discovery fails, so the tree always picks up
	/// whatever headers were found.
	/// </summary>
	private void DiscoverHeadersInBackground()
	{
		try
		{
			o8 solution = FileApiReply?.b;
			if (solution != null)
				DiscoverHeaders(solution);
		}
		catch (Exception ex)
		{
			j22.f.d(ex, "failed to discover headers for targets");
		}
		finally
		{
			wn2.g1(() => RequestReload(false));
		}
	}

	/// <summary>
	/// Refuses, returning false, in rp2.e, without a client or when client.z_2 is false. The
	/// handler sends CMake output to the build context only for the length of the d_2 call and is
	/// removed in finally even when d_2 throws.
	/// </summary>
	private bool ReconfigureForMissingMakefile(zx context)
	{
		c22 client = m_CMakeClient;
		if (base.i2.a == rp2.e || client == null || !client.z_2)
			return false;

		e41 handler = (text, isError, command) =>
		{
			if (command != null)
			{
				context.k()?.o_2(text, command);
				return;
			}
			context.c(text, isError ? OutputLineType.Error : OutputLineType.Normal);
		};
		try
		{
			client.a1_2 += handler;
			context.c("Reconfiguring project due to missing Makefile...", OutputLineType.Raw);
			client.d_2(context.k()?.i1_2(), true);
		}
		finally
		{
			client.a1_2 -= handler;
		}
		return true;
	}

	/// <summary>
	/// Shown as a top-bar tip when CheckForAmbiguousTargetAssociation finds too many targets
	/// without the expected data; its button opens the ql1 page for c.f.
	/// </summary>
	private class HeaderDiscoveryTip : IBasicTopBarFixModel, ITopSourceBarModel, IDisposable, IHighLevelHeaderDiscoveryTip
	{
		public string Text
		{
			get { return "Some targets in this project are defined via custom macros. We recommend defining a custom target schema so that VisualGDB can automatically edit the macros."; }
		}

		public string ButtonText
		{
			get { return "Show details"; }
		}

		public event EventHandler HighLevelFixAttempted;

		public void Dispose()
		{
		}

		public void DoPeriodicUpdates()
		{
		}

		public void Execute()
		{
			ql1.a(ql1.c.f);
		}
	}

	private partial class BuildRequestEventArgs : wv2
	{
	}

	private partial class StartupTargetProperty : iu
	{
		/// <summary>
		/// Property that selects the startup target. Only targets with a1 set are offered, and
		/// assigning anything that is not a zh2 throws.
		/// </summary>
		public StartupTargetProperty(CMakeProject project)
		{
			m_Project = project;
		}

		public object[] b_2
		{
			get { return m_Project.TargetNodes.Where(t => t.a1).ToArray(); }
		}

		public object f_2
		{
			get { return m_Project.m_StartupTarget; }
			set
			{
				if (value is zh2 target)
				{
					m_Project.SetStartupTarget(target);
					return;
				}
				throw new Exception("Invalid property value");
			}
		}

		public bool g_2
		{
			get { return false; }
		}

		public bool a_2(object value)
		{
			return false;
		}
	}

	private partial class SolutionExplorerPropertyWrapper : t32
	{
		[System.ComponentModel.Category("Sorting/Grouping")]
		[f6("Group Sources By Types", "If enabled, sources inside CMake targets will be grouped into virtual filters like 'Source Files' and 'Header Files' according to extensions.")]
		public bool GroupSourcesByTypes
		{
			get { return _Settings.GroupSourcesByTypes; }
			set { _Settings.GroupSourcesByTypes = value; }
		}

		[f6("Group Sources By Paths", "If enabled, sources from multiple directories will be grouped according to their directories.")]
		[System.ComponentModel.Category("Sorting/Grouping")]
		public bool GroupSourcesByPaths
		{
			get { return _Settings.GroupSourcesByPaths; }
			set { _Settings.GroupSourcesByPaths = value; }
		}

		[f6("Group Targets By Paths", "If enabled, targets from multiple directories will be grouped according to their directories.")]
		[System.ComponentModel.Category("Sorting/Grouping")]
		public bool GroupTargetsByPaths
		{
			get { return _Settings.GroupTargetsByPaths; }
			set { _Settings.GroupTargetsByPaths = value; }
		}

		[f6("Sort Targets By Name", "If enabled, targets will be shown in the alphabetic order (regardless of the order reported by CMake)")]
		[System.ComponentModel.Category("Sorting/Grouping")]
		public bool SortTargetsByNames
		{
			get { return _Settings.SortTargetsByName; }
			set { _Settings.SortTargetsByName = value; }
		}

		[f6("Sort Sources By Name", "If enabled, sources will be shown in the alphabetic order (regardless of the order reported by CMake)")]
		[System.ComponentModel.Category("Sorting/Grouping")]
		public bool SortSourcesByNames
		{
			get { return _Settings.SortSourcesByName; }
			set { _Settings.SortSourcesByName = value; }
		}

		[f6("Combine Trivial Folder Nodes", "If enabled, nested folder nodes with only 1 child will be automatically combined (e.g. 2x '..' into '../..').")]
		[System.ComponentModel.Category("Sorting/Grouping")]
		public bool FoldSingleItemPathLevels
		{
			get { return _Settings.FoldSingleItemPathLevels; }
			set { _Settings.FoldSingleItemPathLevels = value; }
		}

		[f6("Reload Project Automatically", "Automatically reload the project if CMake reports it as outdated.")]
		[System.ComponentModel.Category("Up-to-date Checks")]
		public bool AutoRefreshProject
		{
			get { return _Settings.AutoRefreshProject; }
			set { _Settings.AutoRefreshProject = value; }
		}

		[f6("Rely on CMake up-to-date Check", "If this option is enabled, VisualGDB will query CMake whether the project is up-to-date and will skip the build if it is.")]
		[System.ComponentModel.Category("Up-to-date Checks")]
		public bool UseCMakeUpToDateCheck
		{
			get { return _Settings.UseCMakeUpToDateCheck; }
			set { _Settings.UseCMakeUpToDateCheck = value; }
		}

		[f6("Hide Redundant Targets", "This option allows hiding CMake targets that are reported multiple types within different projects (this normally happens when one CMake-level project references another one)")]
		[System.ComponentModel.Category("Usability")]
		public CMakeBuildSubsystemSettings.RedundantTargetHideMode RedundantTargetMode
		{
			get { return _Settings.RedundantTargetMode; }
			set { _Settings.RedundantTargetMode = value; }
		}

		[f6("Build all Targets in a Target's subdirectory", "If enabled, selecting 'Build Target' on a target in Solution Explorer will build all targets in that directory.")]
		[System.ComponentModel.Category("Usability")]
		public bool BuildAllTargetsInSubdir
		{
			get { return _Settings.BuildAllTargetsInSubdir; }
			set { _Settings.BuildAllTargetsInSubdir = value; }
		}

		/// <summary>
		/// _Settings starts as the project's current item settings, and the property setters above
		/// all edit it.
		/// </summary>
		public SolutionExplorerPropertyWrapper(CMakeProject project)
		{
			_Project = project;
			_Settings = _Project.ProjectItemSettings;
		}

		public IDisposable CreateCommitScope()
		{
			return new mi1(EndCommit);
		}

		/// <summary>
		/// Commits only when the settings differ from the project's; the new settings are applied
		/// before the reload so the reload sees them.
		/// </summary>
		private void EndCommit()
		{
			if (!_Settings.Equals(_Project.ProjectItemSettings))
			{
				_Project.ProjectItemSettings = _Settings;
				_Project.RequestReload(false);
				_Project.l2();
			}
		}
	}

	private partial class DeploymentSettingsWrapper : t32
	{
		/// <summary>
		/// Copies both values when the page opens; EndCommit writes them back only if either one
		/// changed.
		/// </summary>
		public DeploymentSettingsWrapper(CMakeProject project)
		{
			_Project = project;
			DeploymentDirectory = _Project.m_SettingsContainer.ProjectModeSettings.DeploymentDirectory;
			SetLDLibraryPathFromDependentArtifacts = _Project.m_SettingsContainer.ProjectModeSettings.SetLDLibraryPathFromDependentArtifacts;
		}

		public IDisposable CreateCommitScope()
		{
			return new mi1(EndCommit);
		}

		private void EndCommit()
		{
			if (_Project.m_SettingsContainer.ProjectModeSettings.DeploymentDirectory != DeploymentDirectory || _Project.m_SettingsContainer.ProjectModeSettings.SetLDLibraryPathFromDependentArtifacts != SetLDLibraryPathFromDependentArtifacts)
			{
				_Project.m_SettingsContainer.ProjectModeSettings.DeploymentDirectory = DeploymentDirectory;
				_Project.m_SettingsContainer.ProjectModeSettings.SetLDLibraryPathFromDependentArtifacts = SetLDLibraryPathFromDependentArtifacts;
				_Project.l2();
			}
		}
	}

	private abstract partial class HeaderDiscoveryBase
	{
		protected HeaderDiscoveryBase(PathResolver resolver, string[] directories, bool recursive)
		{
			Found = new List<xs2>();
			Resolver = resolver;
			Directories = directories;
			Recursive = recursive;
		}
	}

	private partial class ExtensionHeaderDiscovery : HeaderDiscoveryBase
	{
		/// <summary>
		/// Matches a file when t62.e of its path is in the extension set, compared without regard
		/// to case.
		/// </summary>
		public ExtensionHeaderDiscovery(PathResolver resolver, string[] directories, bool recursive, string[] extensions) : base(resolver, directories, recursive)
		{
			m_Extensions = DataExtensions.ToHashSet(extensions, StringComparer.InvariantCultureIgnoreCase);
		}

		public override bool MatchesFile(string path)
		{
			return m_Extensions.Contains(t62.e(path));
		}
	}

	private partial class RegexHeaderDiscovery : HeaderDiscoveryBase
	{
		/// <summary>
		/// An empty pattern list accepts every file; otherwise any pattern matching t62.a of the
		/// path is enough.
		/// </summary>
		public override bool MatchesFile(string path)
		{
			if (m_FilePatterns.Count == 0)
				return true;
			string fileName = t62.a(path);
			foreach (Regex pattern in m_FilePatterns)
			{
				if (pattern.IsMatch(fileName))
					return true;
			}
			return false;
		}

		public o8.u ToResourceLocation()
		{
			return new o8.u() { a = Found.ToArray(), c = Directories, b = Resolver };
		}
	}

	private partial struct DirectoryKey
	{
		public override string ToString()
		{
			return DirectoryPath;
		}
	}

	protected class CMakeProjectException : Exception
	{
		public CMakeProjectException(string message) : base(message)
		{
		}
	}

	private partial class CompileDatabaseProvider : fd2
	{
		/// <summary>
		/// For contexts with l2 set, a helper is created for the host name; if extraction fails or
		/// throws, the helper stays null and b_2 passes null to the context.
		/// </summary>
		public CompileDatabaseProvider(CMakeProject project, o8 solution, zx context)
		{
			m_Project = project;
			m_Solution = solution;
			m_Context = context;
			if (context?.l2 == true)
			{
				try
				{
					if (RemoteHostSettings.ExtractHostName(context.m2, out string hostName))
						m_TakeoverHelper = new r92().a(hostName, true);
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Lists every source of every target with its open flag, looked up by t62.e of the path,
		/// and skips sources whose path cannot be resolved. Pending edits are applied after each
		/// target so added or renamed files show up.
		/// </summary>
		public void a_2(SourceFileCollection files, Dictionary<string, bool> openFiles)
		{
			foreach (o8.BuildTarget target in (m_Solution?.l).EnsureNotNull())
			{
				foreach (xs2 source in target.n1)
				{
					try
					{
						string path = m_Project.l(source.k).g;
						((Dictionary<string, bool>)files)[path] = openFiles.TryGetValue(t62.e(path), out bool isOpen) & isOpen;
					}
					catch
					{
					}
				}
				AddEditedSources(files, target, openFiles);
			}
		}

		/// <summary>
		/// Applies only the pending edits, and does nothing when the edit manager is empty.
		/// </summary>
		public void f(SourceFileCollection files, Dictionary<string, bool> openFiles)
		{
			if (!m_Project.m_EditManager.IsEmpty)
			{
				foreach (o8.BuildTarget target in (m_Solution?.l).EnsureNotNull())
					AddEditedSources(files, target, openFiles);
			}
		}

		/// <summary>
		/// Files added by pending edits are included. A pending rename removes the old path and
		/// adds the new one, and a rename to null only removes it. With no open-file map, every
		/// added file counts as open.
		/// </summary>
		private void AddEditedSources(SourceFileCollection files, o8.BuildTarget target, Dictionary<string, bool> openFiles)
		{
			ry.TargetEditSettings edits = m_Project.m_EditManager.FindEditSettings(target);
			if (edits == null)
				return;
			foreach (string added in edits.a)
			{
				string path = m_Project.l(target.w + "/" + added).g;
				((Dictionary<string, bool>)files)[path] = openFiles != null ? openFiles.GetOrDefault(t62.e(path)) : true;
			}
			foreach (KeyValuePair<string, ry.PendingFileRename> rename in edits.e)
			{
				((Dictionary<string, bool>)files).Remove(m_Project.l(target.w + "/" + rename.Key).g);
				if (rename.Value.a != null)
				{
					string path = m_Project.l(target.w + "/" + rename.Value.a).g;
					((Dictionary<string, bool>)files)[path] = openFiles != null ? openFiles.GetOrDefault(t62.e(path)) : true;
				}
			}
		}

		public bool b_2(string path)
		{
			return m_Context?.t(path, m_TakeoverHelper) ?? false;
		}

		/// <summary>
		/// Builds one flag set per compile group of targets with a non-empty b1.d: defines, include
		/// paths with their system flag, the sysroot and the command fragments. Every source in the
		/// group maps to that shared set, keyed without regard to case. Groups with null b are
		/// skipped. The f pass is queued through wn2.z2 only when a file collection was given.
		/// </summary>
		public dm1 h(CFLAGSFilters filters, SourceFileCollection files, Dictionary<string, bool> openFiles, IntelliSenseSetupProgressObject progress, CodeSenseProfile profile)
		{
			var allFlags = new List<qs1>();
			var flagsByFile = new Dictionary<string, qs1>(StringComparer.InvariantCultureIgnoreCase);
			foreach (o8.BuildTarget target in (m_Solution?.l).EnsureNotNull())
			{
				if (!target.b1.d.IsNullOrEmpty())
				{
					foreach (o8.a.g group in target.b1.i.EnsureNotNull())
					{
						if (group.b != null)
						{
							CMakeFileAPIModel.TargetBase.CompileGroupBase compileGroup = group.a;
							// h is set for every language except "C".
							qs1 flags = new qs1(filters) { h = compileGroup.language != "C" };
							dr2.f collected = flags.e();
							allFlags.Add(flags);
							foreach (var define in compileGroup.defines.EnsureNotNull())
								collected.cdm.Add(PreprocessorMacro.FromAEqualsBForm(define.define, true));
							foreach (var include in compileGroup.includes.EnsureNotNull())
								collected.a.Add(new dr2.a() { g = t62.i(include.path), f = include.isSystem ? dr2.q.System : dr2.q.Normal });
							if (!target.o1.link.sysroot.path.IsNullOrEmpty())
								collected.d.Add("--sysroot=" + target.o1.link.sysroot.path);
							foreach (var fragment in compileGroup.compileCommandFragments.EnsureNotNull())
							{
								if (!string.IsNullOrEmpty(fragment.fragment))
									flags.j(oq1.p(fragment.fragment), false);
							}
							foreach (o8.a.b source in group.b)
							{
								try
								{
									string path = m_Project.l(source.a.k).g;
									flagsByFile[path] = flags;
									bool isOpen = false;
									if (files != null)
										((Dictionary<string, bool>)files)[path] = (openFiles?.TryGetValue(t62.e(path), out isOpen) ?? false) & isOpen;
								}
								catch
								{
								}
							}
						}
					}
				}
			}
			if (files != null)
				wn2.z2(() => f(files, openFiles));
			return new dm1() { f = flagsByFile, b = allFlags, e = m_Project.i2.b ? ExistingFileReattachingMode.Reattach : ExistingFileReattachingMode.None };
		}
	}

	public partial class SettingsFileList : TreeItemBase
	{
		/// <summary>
		/// A null file list becomes an empty list, so Files is never null.
		/// </summary>
		public SettingsFileList(string baseDirectory, IEnumerable<string> files)
		{
			Resolver = new PathResolver(baseDirectory, ItemPatternSet.a);
			List<string> list = files?.ToList();
			if (list == null)
				list = new List<string>();
			Files = list;
		}

		public string UniqueID
		{
			get { return "<settings file list>"; }
		}

		public List<dp<CMakeProject, ik.ImageIndex, o8.BuildTarget>.m> b(dp<CMakeProject, ik.ImageIndex, o8.BuildTarget> parent)
		{
			return Files.EnsureNotNull().Select(f => new dp<CMakeProject, ik.ImageIndex, o8.BuildTarget>.m(Resolver.c(f), parent) { i = 15 }).ToList();
		}
	}

	private partial class SymbolSearchResult : ISymbolFindResultsNode
	{
		public ColoredTextBlock[] Text
		{
			get { return m_Text; }
		}

		/// <summary>
		/// The first occurrence of entry.b in the trimmed line is highlighted. For a line of "  int
		/// foo = 1;" and b = "foo", the blocks are the "e (f): " prefix, then "int ", a yellow
		/// "foo" and " = 1;". An empty or missing b, or no match, shows the whole line as one
		/// block.
		/// </summary>
		public SymbolSearchResult(cz entry, w32 file, string line)
		{
			m_Entry = entry;
			m_File = file;
			line = line.Trim();
			var blocks = new List<ColoredTextBlock>();
			blocks.Add(new ColoredTextBlock() { Text = string.Format("{0} ({1}): ", entry.e, entry.f) });
			int index = line.IndexOf(entry.b ?? "");
			if (entry.b.IsNonTrivial() && index != -1)
			{
				blocks.Add(new ColoredTextBlock() { Text = line.Substring(0, index) });
				blocks.Add(new ColoredTextBlock() { Text = line.Substring(index, entry.b.Length), Background = System.Windows.Media.Brushes.Yellow });
				blocks.Add(new ColoredTextBlock() { Text = line.Substring(index + entry.b.Length) });
			}
			else
				blocks.Add(new ColoredTextBlock() { Text = line });
			m_Text = blocks.ToArray();
		}

		public int ImageIndex
		{
			get { return -1; }
		}

		public ISymbolFindResultsNode[] ChildNodes
		{
			get { return null; }
		}

		public void OnDoubleClick()
		{
			wn2.j2.h1.t2(m_File.g, m_Entry.f, -1);
		}

		public void TriggerTextUpdate()
		{
		}
	}
}
