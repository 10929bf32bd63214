using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems;
using VisualGDB.ExternalProjectSubsystems;

/// <summary>
/// The base of the embedded projects (Arduino, WICED, ESP-IDF, Mbed) whose code model is read from
/// a build of the project.
/// </summary>
internal abstract class BuildSystemBase : CMakeProjectModel, ITargetMatcher<BuildTarget2>, IResolverContext, PresetsService, DebugLaunchProvider
{
	/// <summary>
	/// The text shown while the code model is read from the build.
	/// </summary>
	/// <summary>
	/// The icons of the project tree.
	/// </summary>
	public readonly ExternalProjectImages Images;

	protected BuildSystemBase(ExternalProjectImages images, VisualGDB.VisualGDBProjectSettings2 settings)
		: base(settings)
	{
		Images = images;
		CodeModelUpdater.ConfigurationChanged += (sender, args) => OnConfigurationInvalidated(args);
	}

	protected abstract string QueryingStatusText { get; }

	/// <summary>
	/// What the IDE may do to a plain folder of the project tree when the user deletes it: the
	/// folders follow the build system's own layout, so by default they can be neither removed
	/// nor deleted (nor renamed) from the tree.
	/// </summary>
	public virtual DeleteFlags GetFolderDeleteFlags() => DeleteFlags.None;

	/// <summary>
	/// The project mode settings stored in the project file (how the tree groups the sources).
	/// </summary>
	public abstract AdvancedProjectModeSettingsBase AdvancedModeSettings { get; }

	/// <summary>
	/// Edits the project's own files (makefiles, sketch settings) when sources are added to a
	/// target; each kind of project sets its own.
	/// </summary>
	protected ComponentModelBase codeModel;

	public IProjectWriter<BuildTarget2> Matcher => codeModel;

	/// <summary>
	/// The editor of the project's own files, which gives a target's property pages.
	/// </summary>
	public ComponentModelBase CodeModelEditor => codeModel;

	/// <summary>
	/// The directory of the target that the given relative path is taken in (the path itself is
	/// appended when given); with exactMatch, the directory where new files of the target are
	/// written.
	/// </summary>
	public abstract string MatchesTarget(BuildTarget2 target, string name, bool exactMatch);

	/// <summary>
	/// The tree node for an item of the project tree (a target, a folder group, a file); the
	/// serializer is passed on to the nodes so that they make their children the same way. Each
	/// kind of project makes the nodes of its own items and leaves the common ones to this; an
	/// item of no known kind gets no node.
	/// </summary>
	public virtual AnalysisResult CreateNodeFor(IIdentifiable item, NullSettingsSerializer serializer)
	{
		if (item is BuildTarget2 target)
			return CreateTargetNode(target);
		if (item is SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode file)
			return new ProjectItemNode(this, file, serializer);
		if (item is SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.GroupNode group)
			return new NormalFolderNode(this, group, serializer);
		if (item is SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FilterDefinition filter)
			return new FilterFolderNode(this, filter, serializer);
		if (item is VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder.BackendObject<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2> folder)
			return new VirtualSourceFolderNode(this, folder, serializer);
		return null;
	}

	/// <summary>
	/// The node of a target of the code model: its sources under it, grouped as the project's mode
	/// settings say.
	/// </summary>
	protected virtual SourceItemNode CreateTargetNode(BuildTarget2 target)
	{
		return new SourceItemNode(this, target);
	}

	/// <summary>
	/// A file of the tree that its editor saved under another path: the build files name the new
	/// file from now on (the file itself is already written there).
	/// </summary>
	public void SetFilePath(SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode file, string path)
	{
		if (codeModel == null || !codeModel.TryGetItemState(file, out _))
			return;
		codeModel.UpdateFile(file, Path.GetFileName(path), false).Handle?.Dispose();
	}

	/// <summary>
	/// The context of the project as its code model was last read (its settings with the
	/// configuration applied); null before the first read.
	/// </summary>
	public PathSegments ProjectContext { get; private set; }

	/// <summary>
	/// What the last code-model query found (after the code-model editor's processing); null
	/// before the first query ends.
	/// </summary>
	public ProjectAnalysisResult[] AnalysisResults { get; private set; }

	/// <summary>
	/// The target that the project tree shows, made from AnalysisResults.
	/// </summary>
	public BuildTarget2 CodeModelTarget
	{
		get => _CodeModelTarget;
		private set
		{
			_CodeModelTarget = value;
			// The tree's top node is the target's node (CurrentConfigurationNode).
			OnRootNodeReplaced();
		}
	}

	BuildTarget2 _CodeModelTarget;

	SourceItemNode _TargetNode;
	CodeModelStatusNode _StatusNode;

	/// <summary>
	/// The node of the code model's target (CreateTargetNode), made again when the target is
	/// replaced; before a code model is read, a node that says it is being read.
	/// </summary>
	public override AnalysisResult CurrentConfigurationNode
	{
		get
		{
			var target = CodeModelTarget;
			if (target == null)
				return _StatusNode ?? (_StatusNode = new CodeModelStatusNode(this));
			if (_TargetNode?.SourceItem != target)
				_TargetNode = CreateTargetNode(target);
			return _TargetNode;
		}
	}

	public override Type IconIndexType => typeof(ExternalProjectImages.ExternalProjectImageIndex);

	/// <summary>
	/// The top of the tree while the project's code model has not been read.
	/// </summary>
	class CodeModelStatusNode : EmbeddedTreeNode
	{
		public CodeModelStatusNode(BuildSystemBase project) : base(project, false)
		{
			Path2 = new BrowseSettings(project.ProjectFilePath);
			ShortName = "Reading the project structure...";
			IconIndex = ExternalProjectImages.ExternalProjectImageIndex.Tree;
		}

		/// <summary>
		/// The node shows no item of the code model, so it takes none.
		/// </summary>
		public override bool UpdateFilter(object value) => false;
	}

	readonly object _CodeModelLock = new object();
	ProjectBuildBase _RunningQuery;
	ProjectBuildBase.BuildResult _LastSnapshot;

	public bool IsCodeModelUpdateInProgress
	{
		get
		{
			lock (_CodeModelLock)
				return _RunningQuery != null;
		}
	}

	/// <summary>
	/// The query that reads the code model of the configuration; environment is the log of the
	/// query (null when it runs without one).
	/// </summary>
	protected abstract ProjectBuildBase CreateCodeModelBuilder(DeviceInfo configuration, BuildEnvironment2 environment, BuildRequest request);

	/// <summary>
	/// The target of the project tree, from what the query found.
	/// </summary>
	protected abstract BuildTarget2 CreateCodeModelTarget(ProjectAnalysisResult[] results);

	/// <summary>
	/// The browse settings of a file or folder that the code model names (a path as the build
	/// tools report it, mapped back to this computer by the project's source directory mapping);
	/// a null path gives the default (unset) settings.
	/// </summary>
	public override BrowseSettings GetBrowseSettings(string path)
	{
		if (path == null)
			return default(BrowseSettings);
		PathSegments context = ProjectContext;
		string localPath = context?.CurrentSourceDirMapping?.GDBSourcePathToLocalSourcePath(path, context.BuildEnv, false, false) ?? path;
		return new BrowseSettings(localPath, localPath, false);
	}

	/// <summary>
	/// Whether the project offers a tree command for the target (subPath: the folder under the
	/// target's folder that the command was given on); null leaves the command to the default
	/// handling.
	/// </summary>
	public virtual bool? GetCapability(ProjectTreeCommand command, BuildTarget2 target, string subPath) => null;

	/// <summary>
	/// Runs a tree command that the project offers for the target; each kind of project handles its
	/// own, and a command that none handles is refused.
	/// </summary>
	public virtual void ExecuteCommand(ProjectTreeCommand command, BuildTarget2 target, string subPath)
	{
		throw new NotSupportedException(command + " is not supported for " + (target?.DisplayName ?? Path.GetFileName(target?.FullPath ?? ProjectFilePath ?? "")));
	}


	/// <summary>
	/// A new code model was handed to code sense (CodeModelUpdater.ConfigurationChanged, seen here
	/// before code sense sees it): the base hands the args on as the updater made them; a kind of
	/// project whose language needs more (the sketches of an Arduino project) asks for the open
	/// files to be parsed again.
	/// </summary>
	public virtual void OnConfigurationInvalidated(GalleRio.CppEngine.ConfigurationInvalidatedProjectArgs args)
	{
	}

	/// <summary>
	/// Opens the terminal of the device that the project is programmed to; a kind of project that
	/// knows its device's port offers it, the others refuse.
	/// </summary>
	public virtual void OpenDeviceTerminal()
	{
		throw new NotSupportedException("A device terminal is not supported for " + Path.GetFileName(ProjectFilePath ?? ""));
	}

	void PresetsService.Close() => OpenDeviceTerminal();

	/// <summary>
	/// The project's settings are edited in the designer that the project service names.
	/// </summary>
	public override Type PropertiesDesignerType => Images?.Pages?.DesignerFactoryType;

	/// <summary>
	/// The language extension that code sense parses the project's files with (the Arduino
	/// sketches); plain C and C++ projects need none.
	/// </summary>
	public virtual GalleRio.CppEngine.DomainSpecificLanguageExtension LanguageExtension => null;

	/// <summary>
	/// Whether the file of the tree is one of the project's own component files (an Arduino
	/// sketch, an ESP-IDF component's file); plain sources are not.
	/// </summary>
	protected virtual bool IsComponentFile(SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode node) => false;

	/// <summary>
	/// The model of the bar above the editor for what the code-model query found (an Arduino
	/// sketch's board and libraries); a project that shows nothing there has none.
	/// </summary>
	protected virtual CppProjectEngine.Interfaces.ITopSourceBarModel GetTopBarModel(ProjectAnalysisResult[] results) => null;

	/// <summary>
	/// The configuration's info filled by ApplyBuildInfo; the kinds add what their requests ask for.
	/// </summary>
	protected override IDELevelProjectInfoForBuilding GetBuildInfo(DeviceInfo configuration, EntryBase request)
	{
		var info = new IDELevelProjectInfoForBuilding();
		ApplyBuildInfo(configuration, info);
		return info;
	}

	/// <summary>
	/// Fills what the IDE hands to the build and the debugger for the configuration: its names and
	/// the file the code model's target builds; each kind of project adds its own.
	/// </summary>
	protected virtual void ApplyBuildInfo(DeviceInfo configuration, IDELevelProjectInfoForBuilding info)
	{
		info.ConfigurationNameOverride = configuration?.ImplicitConfigurationName;
		info.ExplicitPlatformName = configuration?.ImplicitPlatformName;
		string target = CodeModelTarget?.FullPath;
		if (target != null)
			info.TargetPath = target.Replace('\\', '/');
	}

	DeviceInfo _ActiveConfiguration;

	/// <summary>
	/// The configuration that the IDE made active; the project's first configuration until it
	/// chooses one.
	/// </summary>
	public override DeviceInfo ActiveConfiguration => _ActiveConfiguration ?? configurationSource?.Configurations?.FirstOrDefault();

	/// <summary>
	/// Makes the configuration active and reads its code model.
	/// </summary>
	public override void SetActiveConfiguration(DeviceInfo configuration)
	{
		if (configuration == null || configuration == _ActiveConfiguration)
			return;
		_ActiveConfiguration = configuration;
		ReloadCodeModel(false);
	}

	public override VisualGDB.Backend.Subsystems.Build.CMake.SccInformation SourceControlInfo
	{
		get => AdvancedModeSettings?.SourceControl;
		set
		{
			if (AdvancedModeSettings != null)
				AdvancedModeSettings.SourceControl = value;
			ProjectSettings.SaveOrThrow();
		}
	}

	public override IDELevelProjectInfoForDebugging GetDebuggingInfo()
	{
		var info = new IDELevelProjectInfoForBuilding();
		ApplyBuildInfo(ActiveConfiguration, info);
		return info;
	}

	public override IDELevelProjectInfoForPropertyEditing GetPropertyEditingInfo(DeviceInfo requestedConfig = null)
	{
		var info = new IDELevelProjectInfoForPropertyEditing();
		ApplyBuildInfo(requestedConfig ?? ActiveConfiguration, info);
		return info;
	}

	public override ProjectConfiguration CreateProjectEditor()
	{
		return new ProjectConfiguration(ProjectSettings, null, GetPropertyEditingInfo(null));
	}

	/// <summary>
	/// The files of the last code model (the targets' inputs and their sources) that end with the
	/// extension.
	/// </summary>
	public override string[] GetFilesWithExtension(string extension)
	{
		var files = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
		foreach (var result in AnalysisResults.EnsureNotNull())
			foreach (var target in (result?.CodeModel?.Targets?.Values).EnsureNotNull())
				foreach (var input in target.Inputs.EnsureNotNull())
					foreach (string path in new[] { input.Entry?.FullPath, input.Source?.Entry?.FullPath })
						if (path != null && path.EndsWith(extension, StringComparison.InvariantCultureIgnoreCase))
							files.Add(path);
		return files.ToArray();
	}

	/// <summary>
	/// Writes the settings changed in memory (the change is no longer pending) and reads the code
	/// model again with them; clean discards the last code model (see ReloadCodeModel).
	/// </summary>
	public void UpdateProjectSettings(bool clean)
	{
		CommitSettingsChange();
		OnSettingsReloaded();
		ReloadCodeModel(clean);
	}

	/// <summary>
	/// The build settings were changed in memory (flags added to the project): what the last build
	/// derived from them is thrown away (WritePatchedProfile), the settings are written and the code
	/// model read again with them.
	/// </summary>
	public void RefreshView()
	{
		WritePatchedProfile();
		UpdateProjectSettings(false);
	}

	/// <summary>
	/// The flags of a file of the code model as code sense is to get them: a kind of project resets
	/// the values that change with every build (the Mbed build timestamp macro), so that a new build
	/// does not make every file's configuration look changed; the base keeps them all. (What hands
	/// the code model of these projects to code sense, and calls this, is in no part yet.)
	/// </summary>
	protected virtual void ResetBuildTimestamp(Dravidor.ProjectSystems.CodeModel.Reconstructed.CodeModelEntry.FileConfiguration configuration)
	{
	}

	/// <summary>
	/// Replaces the build profile that the last build patched with the project's flags, which the
	/// changed settings make stale, so the next build writes it again; the base keeps no such file
	/// (the Mbed project does).
	/// </summary>
	protected virtual void WritePatchedProfile()
	{
	}

	/// <summary>
	/// A context of the active configuration (with its build info) for work done outside a build or
	/// query: its variables, paths and subsystems. The caller disposes it.
	/// </summary>
	public PathSegments CreateBuildContext()
	{
		var info = new IDELevelProjectInfoForBuilding();
		ApplyBuildInfo(ActiveConfiguration, info);
		return new PathSegments(ProjectSettings, AppHost.ActionRunner?.Connections, null, PathSegments.ContextKind.Default, ContextFlags.Default, info, null);
	}

	/// <summary>
	/// Reads the code model again in the background (a query still running is cancelled). Without
	/// clean, a query whose snapshot shows that nothing changed since the last one keeps the
	/// model it has. The code model is read for the active configuration. With showLog the query
	/// reports to a configure log that the IDE's build-log window shows.
	/// </summary>
	public void ReloadCodeModel(bool clean, BuildRequest request = null, bool showLog = false)
	{
		DeviceInfo configuration = ActiveConfiguration;
		var info = new IDELevelProjectInfoForBuilding();
		ApplyBuildInfo(configuration, info);
		BuildEnvironment2 log = showLog ? AppHost.ActionRunner?.ActiveSession?.OpenBuildLog(BuildLogSinkFactory.CreateBuildLogSink(VisualGDB.AdvancedBuildLogSinkRequestType.Configure, ProjectSettings, ProjectFilePath)) : null;
		var context = new PathSegments(ProjectSettings, AppHost.ActionRunner?.Connections, log?.Output, PathSegments.ContextKind.Configuration, ContextFlags.Default, info, null);

		ProjectBuildBase query;
		ProjectAnalysisResult[] previous;
		lock (_CodeModelLock)
		{
			_RunningQuery?.Cancel();
			ProjectContext = context;
			LoadMbedSettings(context, log);
			query = _RunningQuery = CreateCodeModelBuilder(configuration, log, request);
			previous = clean ? null : AnalysisResults;
		}

		string snapshotFile = Path.Combine(context.BuildDirectory, CodeModelSnapshotFileName);
		Directory.CreateDirectory(context.BuildDirectory);
		HandleFilePath(context.BuildDirectory);
		new System.Threading.Thread(() => RunCodeModelQuery(query, snapshotFile, previous, log)) { IsBackground = true, Name = "Code model query" }.Start();
	}

	/// <summary>
	/// Reads what the project takes from the context that its code model is read in (environment:
	/// the log of the query, null when there is none); the base takes nothing beyond the context
	/// itself, a kind of project loads its own settings from it (the Mbed targets).
	/// </summary>
	protected virtual void LoadMbedSettings(PathSegments context, BuildEnvironment2 environment)
	{
	}

	/// <summary>
	/// The configuration's build directory, where the code-model query and the builds write, was
	/// made (before each code-model query); the base leaves it as it is, the Mbed project marks it
	/// hidden as its query does with the folder of its dumps.
	/// </summary>
	internal virtual void HandleFilePath(string directory)
	{
	}

	/// <summary>
	/// The code-model query failed (the error is logged); a kind of project that can repair the
	/// cause offers it to the user (the Mbed project: restoring a missing mbed-os checkout), the
	/// base has nothing to offer.
	/// </summary>
	protected virtual void OfferMbedOsRestore(Exception error)
	{
	}

	const string CodeModelSnapshotFileName = "CodeModelSnapshot.txt";

	void RunCodeModelQuery(ProjectBuildBase query, string snapshotFile, ProjectAnalysisResult[] previous, BuildEnvironment2 log)
	{
		ReportProgress(this, new StatusReport(QueryingStatusText));
		try
		{
			ProjectAnalysisResult[] results;
			ProjectBuildBase.BuildResult snapshot;
			if (previous != null && query.IsSnapshotCurrent(previous, snapshotFile, _LastSnapshot))
			{
				results = previous;
				snapshot = _LastSnapshot;
			}
			else
			{
				// The edits kept on the old model are in the build files that the query reads.
				codeModel?.OnCodeModelReloading();
				results = query.QueryCodeModel(snapshotFile, out snapshot);
			}
			if (codeModel != null)
				results = codeModel.ProcessItems(results);

			BuildTarget2 target = results == null ? null : CreateCodeModelTarget(results);
			lock (_CodeModelLock)
			{
				// A query that a newer one replaced leaves the model alone.
				if (_RunningQuery != query)
					return;
				AnalysisResults = results;
				CodeModelTarget = target;
				_LastSnapshot = snapshot;
				_RunningQuery = null;
			}
			log?.Complete();
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to read the code model of " + ProjectFilePath);
			log?.ReportException(ex, "Failed to read the code model", false);
			lock (_CodeModelLock)
			{
				if (_RunningQuery == query)
					_RunningQuery = null;
			}
			OfferMbedOsRestore(ex);
		}
		finally
		{
			log?.Dispose();
			ReportProgress(this, null);
		}
	}

	/// <summary>
	/// Shows what the code-model query is doing (QueryingStatusText when it starts, then the steps
	/// that its builder reports) in the IDE's status bar, with its progress where it is known; a
	/// null report clears it when the query ends.
	/// </summary>
	public void ReportProgress(object sender, StatusReport report)
	{
		var session = AppHost.ActionRunner?.ActiveSession;
		if (report == null)
			session?.ReportProgress(null, 0, 0);
		else if (report.IsIndeterminate)
			session?.ReportProgress(report.Text, 0, 1);
		else
			session?.ReportProgress(report.Text, (int)(report.Progress * 100), 100);
	}

	/// <summary>
	/// Shows the code-model editor's latest edits without a new query: the last results are
	/// processed again and the tree's target is made anew from them.
	/// </summary>
	public override void ReloadSources()
	{
		ProjectAnalysisResult[] results;
		lock (_CodeModelLock)
			results = AnalysisResults;
		if (results == null)
			return;
		if (codeModel != null)
			results = codeModel.ProcessItems(results);
		BuildTarget2 target = CreateCodeModelTarget(results);
		lock (_CodeModelLock)
		{
			AnalysisResults = results;
			CodeModelTarget = target;
		}
	}

	/// <summary>
	/// A setting of how the tree shows the sources (grouping by paths or types) changed: the
	/// project settings are written and the tree is made anew from the code model it has.
	/// </summary>
	public void SaveSettingsAndReloadSources()
	{
		SaveSettings();
		ReloadSources();
	}

	/// <summary>
	/// Stops the running code-model query; the model read before stays.
	/// </summary>
	public void CancelCodeModelUpdate()
	{
		lock (_CodeModelLock)
		{
			_RunningQuery?.Cancel();
			_RunningQuery = null;
		}
	}

	/// <summary>
	/// Starts debugging the project's program in the active configuration (withoutDebugging: it
	/// is programmed and run without the debugger); program names the file to debug in place of
	/// the one that the code model's target builds, debuggerSetup one of the setups that the
	/// project's settings list, attach an attach to the running target.
	/// </summary>
	public void StartDebugSession(bool withoutDebugging, string program = null, string debuggerSetup = null, bool attach = false)
	{
		var info = GetDebuggingInfo();
		if (program != null)
			info.TargetPath = program.Replace('\\', '/');
		var options = new VisualGDB.GDBSessionLaunchOptions
		{
			MainSettingsFile = new VisualGDB.ProjectSettingsFileInfo(ProjectSettings.SavedFileName),
			ProjectInfo = info,
			DebuggerSetupName = debuggerSetup,
		};
		if (attach)
			options.SpecialStartMode = ZalmeZa.Debugging.DebugSessionStartMode.Attach;
		AppHost.ActionRunner.ActiveSession.OpenGDBSession(options, withoutDebugging);
	}

	/// <summary>
	/// A debug session can start once the code model is read and names the file that its target
	/// builds.
	/// </summary>
	public bool CanStartDebugSession => !IsCodeModelUpdateInProgress && CodeModelTarget?.FullPath != null;

	// 016 ConfigProvider's QueryDebugLaunch and DebugLaunch (true: without the debugger) reach the
	// project here: a configuration of its own set is made active and launched as above.
	bool DebugLaunchProvider.IsConfigurationSupported(DeviceInfo cfg) => configurationSource?.Configurations?.Contains(cfg) == true;
	void DebugLaunchProvider.StartDebugSession(DeviceInfo cfg, bool startupDebugging)
	{
		SetActiveConfiguration(cfg);
		StartDebugSession(startupDebugging);
	}

	/// <summary>
	/// A command for each debugger setup that the project's settings list (the custom shortcuts of
	/// the project's nodes): each starts debugging with its setup.
	/// </summary>
	public DynamicCommandItem[] CreateDebuggerSetupCommands()
	{
		return ProjectSettings?.DebuggerSetups.EnsureNotNull().Select(setup => (DynamicCommandItem)new DebuggerSetupCommand(this, setup)).ToArray();
	}

	/// <summary>
	/// Starts debugging with the debugger setup that the project's settings select (the default of
	/// its custom shortcuts); with none selected, as StartDebugSession does.
	/// </summary>
	public void StartSelectedDebuggerSetup()
	{
		string name = ProjectSettings?.SelectedDebuggerSetupName;
		var setup = ProjectSettings?.DebuggerSetups.EnsureNotNull().FirstOrDefault(s => s.CommandName == name);
		StartDebugSession(false, null, setup?.CommandName, setup?.EmbeddedAttach == true);
	}

	class DebuggerSetupCommand : DynamicCommandItem
	{
		readonly BuildSystemBase _Project;
		readonly VisualGDB.AlternateDebuggerSetup _Setup;

		public DebuggerSetupCommand(BuildSystemBase project, VisualGDB.AlternateDebuggerSetup setup)
		{
			_Project = project;
			_Setup = setup;
		}

		public void Execute() => _Project.StartDebugSession(false, null, _Setup.CommandName, _Setup.EmbeddedAttach);

		public override string ToString() => _Setup.CommandName;
	}

	/// <summary>
	/// What a file is to the quick up-to-date check of a project: a file the compiler builds, a
	/// build script (makefile, build settings), or anything else.
	/// </summary>
	public enum FileType
	{
		Source,
		Makefile,
		Other,
	}

	/// <summary>
	/// Sorts the files of a project into FileType kinds, by the rules of one kind of project.
	/// </summary>
	public interface FileClassifier
	{
		FileType Classify(string path);
	}

	/// <summary>
	/// Why the code model is read again (a plain reload has none); a kind of project passes its
	/// own subclass to have the query do more (RestoreMbedOsRequest).
	/// </summary>
	public class BuildRequest
	{
	}

	/// <summary>
	/// The canonical snapshot of what a code model was read from: settings, file contents and the
	/// time stamps of the sources and build scripts (the classifier tells which files count) in the
	/// given directories. Two snapshots of an unchanged project give the same text, so a saved
	/// snapshot tells whether the model must be read again.
	/// </summary>
	public class SnapshotWriter
	{
		readonly FileClassifier _Classifier;
		readonly List<string> _Records = new List<string>();

		public SnapshotWriter(FileClassifier classifier)
		{
			_Classifier = classifier;
		}

		/// <summary>
		/// Records an object by its XML form; null is recorded as such.
		/// </summary>
		public void AddObject(string name, object value)
		{
			_Records.Add("object " + name + " " + (value == null ? "null" : Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(BSPEngine.XmlTools.SaveObjectToString(value)))));
		}

		public void AddValue(string name, string value)
		{
			_Records.Add("value " + name + " " + (value == null ? "null" : Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value))));
		}

		/// <summary>
		/// Records the contents of the file (a project file, whose settings the model depends on).
		/// </summary>
		public void AddProjectFile(string path)
		{
			_Records.Add("contents " + path + " " + (File.Exists(path) ? Convert.ToBase64String(File.ReadAllBytes(path)) : "missing"));
		}

		/// <summary>
		/// Records the time stamp of one file, whatever its kind; a missing file is recorded as
		/// missing.
		/// </summary>
		public void AddFile(string path)
		{
			_Records.Add("file " + path + " " + (File.Exists(path) ? File.GetLastWriteTimeUtc(path).Ticks.ToString() : "missing"));
		}

		/// <summary>
		/// Records the sources and build scripts in the directory (and its subdirectories when
		/// recursive) with their time stamps; files that the classifier calls Other are left out.
		/// </summary>
		public void AddDirectory(string directory, bool recursive)
		{
			if (!Directory.Exists(directory))
			{
				_Records.Add("directory " + directory + " missing");
				return;
			}

			_Records.Add("directory " + directory);
			foreach (string file in Directory.GetFiles(directory).OrderBy(f => f, StringComparer.InvariantCultureIgnoreCase))
				if (_Classifier.Classify(file) != FileType.Other)
					AddFile(file);
			if (recursive)
				foreach (string subdirectory in Directory.GetDirectories(directory).OrderBy(d => d, StringComparer.InvariantCultureIgnoreCase))
					AddDirectory(subdirectory, true);
		}

		public override string ToString() => string.Join("\n", _Records);

		public void Save(string snapshotFile)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(snapshotFile));
			File.WriteAllText(snapshotFile, ToString());
		}
	}

	/// <summary>
	/// The quick up-to-date check of a project built by its own tools: after a build, CheckFiles
	/// records the time stamps of the project's sources and build scripts (the classifier tells
	/// which files count) in the build directory; IsUpToDate then tells whether none of them
	/// changed and no new one appeared in their directories since.
	/// </summary>
	public class QuickCheckBase
	{

		protected readonly PathSegments Context;

		public QuickCheckBase(PathSegments context)
		{
			Context = context;
		}

		string ChecklistFile => Path.Combine(Context.BuildDirectory, ChecklistFileName);

		/// <summary>
		/// Records every file under the project directory that the classifier calls a source or a
		/// build script, except those under the build directory, and the extra files. A record
		/// that cannot be made completely is deleted, so that it never reports a build as up to
		/// date.
		/// </summary>
		protected void CheckFiles(FileClassifier classifier, string buildDirectory, string[] extraFiles)
		{
			string checklistFile = ChecklistFile;
			try
			{
				var checklist = new DependencyDatabaseBuilder(FenteRel.FastDependencyDatabase.DependencyRecordSource.Linker);
				string skipped = string.IsNullOrEmpty(buildDirectory) ? null : Path.GetFullPath(buildDirectory).TrimEnd('\\', '/');
				AddDirectory(checklist, classifier, Context.ProjectDirectory, skipped);
				foreach (string file in extraFiles ?? new string[0])
					checklist.AddFile(file, true, null);
				Directory.CreateDirectory(Path.GetDirectoryName(checklistFile));
				checklist.Save(checklistFile, false, true);
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, "failed to record the files of the quick up-to-date check");
				try
				{
					File.Delete(checklistFile);
				}
				catch
				{
				}
			}
		}

		static void AddDirectory(DependencyDatabaseBuilder checklist, FileClassifier classifier, string directory, string skipped)
		{
			if (skipped != null && string.Equals(Path.GetFullPath(directory).TrimEnd('\\', '/'), skipped, StringComparison.InvariantCultureIgnoreCase))
				return;

			bool any = false;
			foreach (string file in Directory.GetFiles(directory))
			{
				if (classifier.Classify(file) != FileType.Other)
				{
					checklist.AddFile(file, true, null);
					any = true;
				}
			}
			// A directory that holds sources is watched for new files too.
			if (any)
				checklist.AddSourceDirectory(directory);
			foreach (string subdirectory in Directory.GetDirectories(directory))
				AddDirectory(checklist, classifier, subdirectory, skipped);
		}

		/// <summary>
		/// Drops the record: after a clean the project is outdated until it is built again.
		/// </summary>
		public void Discard()
		{
			if (File.Exists(ChecklistFile))
				File.Delete(ChecklistFile);
		}

		/// <summary>
		/// False when nothing was recorded, when a recorded file changed or vanished, or when a
		/// watched directory holds a file that the record does not know.
		/// </summary>
		public bool IsUpToDate()
		{
			string checklistFile = ChecklistFile;
			if (!File.Exists(checklistFile))
				return false;

			var database = new FenteRel.FastDependencyDatabase(checklistFile);
			if (!database.IsValid)
				return false;

			var knownFiles = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
			foreach (var record in database.AllData)
			{
				if (!File.Exists(record.Key) || File.GetLastWriteTime(record.Key) != record.Value)
				{
					Diagnostics2.Log.Info("Project is outdated due to " + record.Key);
					return false;
				}
				knownFiles.Add(record.Key);
			}

			foreach (string directory in database.SourceDirectories)
			{
				if (!Directory.Exists(directory))
					return false;
				foreach (string file in Directory.GetFiles(directory))
				{
					if (!knownFiles.Contains(file))
					{
						Diagnostics2.Log.Info("Project is outdated due to new file: " + file);
						return false;
					}
				}
			}

			return knownFiles.Count > 0;
		}
	}

	/// <summary>
	/// The files under a directory that match the pattern. A missing directory gives no files, and
	/// a subdirectory that cannot be read is skipped instead of failing the whole search.
	/// </summary>
	public static IEnumerable<string> EnumerateFiles(string directory, string pattern, SearchOption searchOption)
	{
		if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
			yield break;

		string[] files, subdirectories = new string[0];
		try
		{
			files = Directory.GetFiles(directory, pattern);
			if (searchOption == SearchOption.AllDirectories)
				subdirectories = Directory.GetDirectories(directory);
		}
		catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
		{
			yield break;
		}

		foreach (string file in files)
			yield return file;
		foreach (string subdirectory in subdirectories)
			foreach (string file in EnumerateFiles(subdirectory, pattern, searchOption))
				yield return file;
	}
}
