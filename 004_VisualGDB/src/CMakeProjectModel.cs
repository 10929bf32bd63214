using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;

/// <summary>
/// The base of every project model that the project tree, the build and the project-load checks
/// work on (CMake projects, Vitis workspaces, and through BuildSystemBase the embedded projects
/// that read their code model from a build).
/// </summary>
internal abstract partial class CMakeProjectModel : IProjectContext, IResolverContext, Dravidor.ProjectSystems.BaseTypes.ISourceControlledProject, BuildRunner
{
	/// <summary>
	/// The project file's settings (SavedFileName is the project file).
	/// </summary>
	public readonly VisualGDB.VisualGDBProjectSettings2 ProjectSettings;

	protected CMakeProjectModel(VisualGDB.VisualGDBProjectSettings2 settings)
	{
		ProjectSettings = settings;
		CodeModelUpdater = new CodeModelUpdater(this);
	}

	/// <summary>
	/// Keeps the project's code model for code sense; each kind of project hands it the provider
	/// of its model when its structure is loaded.
	/// </summary>
	public CodeModelUpdater CodeModelUpdater { get; }

	public string ProjectFilePath => ProjectSettings?.SavedFileName;

	/// <summary>
	/// Held by the project's CMake client while it configures the project: a run that starts
	/// before the one before it ended waits for it.
	/// </summary>
	protected readonly System.Threading.Mutex ConfigurationMutex = new System.Threading.Mutex();

	/// <summary>
	/// The rule files that the property pages of the project's editor (its targets' definitions, the
	/// code-model editor of an embedded project) were made from.
	/// </summary>
	readonly HashSet<string> _RuleSources = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

	string IResolverContext.ReadText(string path) => AppHost.LoadRules(path);

	void IResolverContext.AddDependency(IEnumerable<InputSource> sources)
	{
		foreach (var source in sources ?? new InputSource[0])
		{
			if (source.Name != null && _RuleSources.Add(source.Name))
				Diagnostics2.Log.Info("Property pages of " + ProjectFilePath + " use the rules of " + source.Name);
		}
	}

	/// <summary>
	/// The errors found in the rules go to the log with the rule line they were found at; the
	/// pages are made from the rest.
	/// </summary>
	void IResolverContext.AddSettings(IEnumerable<ParserSetting> errors)
	{
		foreach (var error in errors ?? new ParserSetting[0])
			Diagnostics2.Log.Error(error, "invalid property rule in " + error.BackTrace);
	}

	/// <summary>
	/// Where the project stands in loading its structure (the tree and the configure and build
	/// commands follow it). The IDE's project node that hosts the project shows each new state
	/// (IVirtualProjectHost.ShowLoadStatus).
	/// </summary>
	public ProjectLoadState LoadState
	{
		get => _LoadState;
		protected set
		{
			_LoadState = value;
			(Host as Dravidor.ProjectSystems.BaseTypes.IVirtualProjectHost)?.ShowLoadStatus();
		}
	}

	ProjectLoadState _LoadState;

	/// <summary>
	/// The configurations the project offers; each kind of project sets its own.
	/// </summary>
	protected ConfigurationSet configurationSource;

	/// <summary>
	/// The configurations the IDE's configuration provider lists for the project (and edits, where
	/// the set is an IEditableConfigurationManager).
	/// </summary>
	public ConfigurationSet GetConfigurationManager() => configurationSource;

	/// <summary>
	/// A fixed set of configurations, for a project whose configurations stay as they were made
	/// while it is open (the Vitis project's Debug and Release of each saved configuration).
	/// </summary>
	protected static ConfigurationSet ArrayOf(DeviceInfo[] configurations) => new FixedConfigurationSet(configurations);

	class FixedConfigurationSet : ConfigurationSet
	{
		public FixedConfigurationSet(DeviceInfo[] configurations)
		{
			Configurations = configurations;
		}

		public DeviceInfo[] Configurations { get; }
	}

	static readonly string[] SourceFileExtensions = { ".c", ".cpp", ".cc", ".cxx", ".c++", ".s", ".asm" };

	protected static readonly string[] HeaderFileExtensions = { ".h", ".hpp", ".hh", ".hxx", ".h++", ".inl", ".tcc" };

	static bool HasExtension(string path, string[] extensions)
	{
		string extension = Path.GetExtension(path ?? "");
		return extensions.Any(e => string.Equals(e, extension, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// A file that the compiler builds (C, C++ or assembly); headers are not source files.
	/// </summary>
	public static bool IsSourceFile(string path) => HasExtension(path, SourceFileExtensions);

	public static bool IsHeaderFile(string path) => HasExtension(path, HeaderFileExtensions);

	/// <summary>
	/// The filter of the dialog that adds files to the project: its source files, then its header
	/// files ("Source Files|*.c;*.cpp;...|Header Files|*.h;...").
	/// </summary>
	public virtual string FileFilter => "Source Files|" + string.Join(";", SourceFileExtensions.Select(e => "*" + e)) + "|Header Files|" + string.Join(";", HeaderFileExtensions.Select(e => "*" + e));

	/// <summary>
	/// The IDE's context of the project when the IDE loaded it (its project system sets it); the
	/// project tree leaves the folders of a project with a host to it, and creates, renames and
	/// deletes them on the disk itself only when there is none.
	/// </summary>
	public object Host { get; set; }

	/// <summary>
	/// What the project's loads may do beyond reading the project (its project system sets it).
	/// </summary>
	public class ProjectOptions
	{
		/// <summary>
		/// Whether a model update may look for the ESP-IDF packages that the project's unit tests
		/// need and offer to install them.
		/// </summary>
		public bool AllowCheckingRequiredIDFPackages = true;
	}

	public ProjectOptions Options { get; set; } = new ProjectOptions();

	/// <summary>
	/// The IDE's document service for the project's files (its project system sets it): the
	/// editable file caches read and edit the CMake files and makefiles through it.
	/// </summary>
	public IQueryBuilder QueryBuilder { get; set; }

	/// <summary>
	/// The browse settings of a file or folder that the project names: by default the path is a
	/// path on this computer; a project built elsewhere maps it back through its source directory
	/// mapping. A null path gives the default (unset) settings.
	/// </summary>
	public virtual BrowseSettings GetBrowseSettings(string path)
	{
		if (path == null)
			return default(BrowseSettings);
		return new BrowseSettings(path, path, false);
	}

	/// <summary>
	/// Reads the directory of a folder node of the tree again: its subfolders and files (those that
	/// the folder's resolver lets through) become its children, and the nodes that show it are told.
	/// With recursive, the subfolders whose contents were read before are read again too.
	/// </summary>
	public void RefreshNode<_ProjectType, _IconIndexType, _TargetType>(SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>.ContainerNode container, bool recursive)
		where _ProjectType : CMakeProjectModel
		where _IconIndexType : Enum
		where _TargetType : BuildTarget
	{
		if (container == null)
			return;

		var previous = container.Children ?? new IIdentifiable[0];
		var children = new List<IIdentifiable>();
		Exception error = null;
		try
		{
			string directory = container.Location.FullPath;
			foreach (var subdirectory in Directory.GetDirectories(directory).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
			{
				string name = Path.GetFileName(subdirectory);
				if (!container.Validate(name, true))
					continue;
				var child = container.CreateChild(name);
				var loadedBefore = previous.OfType<SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>.ContainerNode>().FirstOrDefault(c => StringComparer.OrdinalIgnoreCase.Equals(c.Location.Name, name));
				if (recursive && loadedBefore?.Children != null)
					RefreshNode(child, true);
				children.Add(child);
			}

			foreach (var file in Directory.GetFiles(directory).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
			{
				string name = Path.GetFileName(file);
				if (container.Validate(name, false))
					children.Add(new SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>.FileNode(container.Location.t(name), container.Owner));
			}
		}
		catch (Exception ex)
		{
			// A folder that cannot be read (removed meanwhile, no access) shows what was read of it.
			error = ex;
		}

		container.SetChildren(children.ToArray(), error);
	}

	/// <summary>
	/// The counterpart of RefreshNode for a folder node that the tree no longer shows: what was
	/// read of it is let go (with recursive, of its subfolders too, first), and the nodes that
	/// show it are told.
	/// </summary>
	public void DetachNode<_ProjectType, _IconIndexType, _TargetType>(SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>.ContainerNode container, bool recursive)
		where _ProjectType : CMakeProjectModel
		where _IconIndexType : Enum
		where _TargetType : BuildTarget
	{
		if (container?.Children == null)
			return;
		if (recursive)
			foreach (var child in container.Children.OfType<SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>.ContainerNode>())
				DetachNode(child, true);
		container.SetChildren(null, null);
	}

	/// <summary>
	/// Writes the project's settings to the file (with updateSavedFileName, later saves go there
	/// too); a project that keeps state of its own in the settings stores it first.
	/// </summary>
	protected virtual void SaveSettingsAs(string fileName, bool updateSavedFileName)
	{
		ProjectSettings.SaveAsOrThrow(fileName, updateSavedFileName);
	}

	/// <summary>
	/// Writes the project's settings back to their own file.
	/// </summary>
	public virtual void SaveSettings() => SaveSettingsAs(ProjectSettings.SavedFileName, true);

	/// <summary>
	/// Set where the project's settings were changed in memory and not written; the next debug
	/// launch writes them before it reads them.
	/// </summary>
	protected bool SettingsChangePending;

	/// <summary>
	/// Writes the project's settings after a change made to them in memory (a debug setting put
	/// right, the key of a toolchain that the project file held); the change is no longer pending.
	/// </summary>
	protected void CommitSettingsChange()
	{
		SettingsChangePending = false;
		SaveSettings();
	}

	/// <summary>
	/// The locator that finds missing headers on the machine the project is built on; none (null)
	/// for a project whose files are all on this computer, and none is made for the others here
	/// either (the header discovery bar then offers no remote repair).
	/// </summary>
	public virtual CppProjectEngine.Interfaces.IRemoteFileLocator TryCreateRemoteFileLocator() => null;

	/// <summary>
	/// The virtual folders (filters) that the project keeps for a target's sources; with create, a
	/// missing root folder is made. A project without per-target folders has none.
	/// </summary>
	public virtual bool TryGetVirtualFolder(BuildTarget target, out VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder folder, bool create = false)
	{
		folder = null;
		return false;
	}

	/// <summary>
	/// The two ways a target's sources are grouped in the tree: the project's own virtual folders,
	/// or the source groups that the build files declare.
	/// </summary>
	public enum FolderMode
	{
		VirtualFolders,
		SourceGroups,
	}

	/// <summary>
	/// The target's folder of the given grouping: the virtual folders are those of
	/// TryGetVirtualFolder; a project that reads no source groups from its build files has none.
	/// </summary>
	public virtual bool TryGetVirtualFolder(BuildTarget target, FolderMode mode, out VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder folder, bool create = false)
	{
		if (mode == FolderMode.VirtualFolders)
			return TryGetVirtualFolder(target, out folder, create);
		folder = null;
		return false;
	}

	/// <summary>
	/// Adds a folder of the given grouping under parent (the target's root folder when null), named
	/// name ("New Virtual Folder" when null; a number follows a name that the parent already has),
	/// and shows the tree with it. The base keeps the
	/// virtual folders in the project's settings; a project that reads source groups from its build
	/// files adds those itself.
	/// </summary>
	public virtual void CreateVirtualSubfolder(BuildTarget target, FolderMode mode, VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder parent, string name)
	{
		if (mode != FolderMode.VirtualFolders || !TryGetVirtualFolder(target, out var root, true) || root == null)
			throw new NotSupportedException("This project keeps no " + mode + " for its targets");
		var folder = parent ?? root;
		string baseName = name ?? "New Virtual Folder", uniqueName = baseName;
		for (int i = 2; folder.Subfolders.Any(f => f.Name == uniqueName); i++)
			uniqueName = baseName + " " + i;
		folder.CreateFolderRecursively(uniqueName);
		SaveSettings();
		ReloadSources();
	}

	/// <summary>
	/// Makes the tree's nodes anew from the model that the project already holds (after its
	/// virtual folders or their files changed); a project whose tree shows no virtual folders has
	/// nothing to make again.
	/// </summary>
	public virtual void ReloadSources()
	{
	}

	/// <summary>
	/// Whether the user may change the target's sources (add files, import or pin folders); every
	/// target of the model takes them through the project's writer.
	/// </summary>
	public virtual bool CanModifyTarget(BuildTarget target) => target != null;

	/// <summary>
	/// The folders that a target can be given beside its source files: its include directories, and
	/// source folders whose files it builds.
	/// </summary>
	public enum SpecialFolderKind
	{
		Include,
		Source,
	}

	/// <summary>
	/// Whether the user may add a folder of the kind to the target (reason says why not); the model
	/// keeps no such folders itself, so only a kind of project that keeps them offers it.
	/// </summary>
	public virtual bool CanAddSpecialFolder(BuildTarget target, SpecialFolderKind kind, out string reason, bool quiet)
	{
		reason = "This project keeps no " + kind.ToString().ToLower() + " folders for its targets";
		return false;
	}

	/// <summary>
	/// Adds a folder of the kind to the target (path: the folder, or null to let the user pick it;
	/// filterName: the tree filter the command came from); only a project whose CanAddSpecialFolder
	/// offers the kind adds it.
	/// </summary>
	public virtual void AddSpecialFolder(BuildTarget target, SpecialFolderKind kind, string path, string filterName)
	{
		CanAddSpecialFolder(target, kind, out string reason, false);
		throw new NotSupportedException(reason);
	}

	/// <summary>
	/// The kinds of new file that the Add New Item dialog offers for a target: a C++ or C source
	/// file, or a header, each made empty. (Not virtual: a dialog type in a virtual member's
	/// signature keeps the model's classes from loading where WPF is absent, as under Mono.)
	/// </summary>
	public void CollectNewItemTemplates(BuildTarget target, List<VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.Item> templates)
	{
		templates.Add(new VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.Item { Name = "C++ Source File", FileNameBase = "Source.cpp", Type = VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.ItemType.CPlusPlusFile, BuiltinType = VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.BuiltinItemType.CPPSource });
		templates.Add(new VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.Item { Name = "C Source File", FileNameBase = "Source.c", Type = VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.ItemType.CPlusPlusFile, BuiltinType = VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.BuiltinItemType.CSource });
		templates.Add(new VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.Item { Name = "Header File", FileNameBase = "Header.h", Type = VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.ItemType.CPlusPlusFile, BuiltinType = VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.BuiltinItemType.CPPHeader });
	}

	bool PathExists(BrowseSettings path)
	{
		if (path.LocalPath == null)
			return false;
		if (path.IsRemote && RemoteFileSystem != null)
			return RemoteFileSystem.FileExists(path.LocalPath) || RemoteFileSystem.DirectoryExists(path.LocalPath);
		return File.Exists(path.LocalPath) || Directory.Exists(path.LocalPath);
	}

	/// <summary>
	/// A name for a new file in the directory (a path of the project, mapped as GetBrowseSettings
	/// maps it, or with localPath a path on this computer) that nothing there has yet: the name
	/// itself, else the name with 2, 3, ... before its extension ("main.cpp", "main2.cpp").
	/// </summary>
	public string GetUniqueFileName(string directory, string name, bool localPath)
	{
		if (directory == null || name == null)
			return name;
		BrowseSettings folder = localPath ? new BrowseSettings(directory, directory, false) : GetBrowseSettings(directory);
		string baseName = Path.GetFileNameWithoutExtension(name), extension = Path.GetExtension(name), candidate = name;
		for (int i = 2; PathExists(folder.GetChild(candidate)); i++)
			candidate = baseName + i + extension;
		return candidate;
	}

	/// <summary>
	/// Lets the user pick a folder, starting at the given one; the folder picked, or the default
	/// (unset) settings when the dialog is cancelled.
	/// </summary>
	public virtual BrowseSettings BrowseForFolder(BrowseSettings initialFolder)
	{
		string path = AppHost.GUIService.CommonDialogs.ShowOpenFolderDialog("Select a folder", initialFolder.LocalPath);
		return path == null ? default(BrowseSettings) : new BrowseSettings(path, path, false);
	}

	/// <summary>
	/// Lets the user pick files to add, starting in initialFolder; the files picked (none when the
	/// dialog is cancelled) as entries of baseFolder, and their full paths in files.
	/// </summary>
	public virtual ComponentEntry[] BrowseForFiles(BrowseSettings initialFolder, string filter, BrowseSettings baseFolder, out string[] files)
	{
		files = AppHost.GUIService.CommonDialogs.ShowMultiFileDialog(new Dravidor.GUI.Portable.Services.MultiFileBrowseRequest("Add Existing Files", filter, initialFolder.LocalPath));
		if (files == null)
			return new ComponentEntry[0];
		var folder = new FolderInfo(baseFolder.LocalPath ?? baseFolder.Path, PathKind.Default);
		return files.Select(folder.CreateEntry).ToArray();
	}

	/// <summary>
	/// Writes a new file with the contents into the folder (with createDirectories, the folders
	/// missing above it are made first); an existing file is replaced only with overwrite. The
	/// project's files reached over SSH only are not written here.
	/// </summary>
	public void CreateFile(BrowseSettings folder, string name, string contents, bool createDirectories, bool overwrite)
	{
		BrowseSettings file = folder.GetChild(name);
		if (file.LocalPath == null || (file.IsRemote && RemoteFileSystem != null))
			throw new NotSupportedException("Cannot create " + file.Path + ": the folder is not on this computer");
		if (!overwrite && File.Exists(file.LocalPath))
			throw new IOException(file.LocalPath + " already exists");
		if (createDirectories)
			Directory.CreateDirectory(Path.GetDirectoryName(file.LocalPath));
		File.WriteAllText(file.LocalPath, contents ?? "");
	}

	/// <summary>
	/// The name under which an item of the tree (a source file, a folder) is stored in the
	/// project's virtual folders; null for an item that the project does not name.
	/// </summary>
	public virtual string GetItemDisplayName(object item) => null;

	/// <summary>
	/// The entries that the project lists beside its tree (the Vitis project: its apps, to pick
	/// the startup app from); a project without such entries adds none.
	/// </summary>
	public virtual void AddTreeItems(List<IKeyedDescriptor> output)
	{
	}

	/// <summary>
	/// An entry of AddTreeItems was picked; the base lists none, so it has nothing to act on.
	/// </summary>
	public virtual void HandleTreeItemSelected(IKeyedDescriptor element)
	{
	}

	/// <summary>
	/// The app that debugging starts, by name; a project of a single output names none.
	/// </summary>
	public virtual string StartupAppName => null;

	/// <summary>
	/// Raised when the project asks the IDE to build it (an item of its tree, an app, a test): the
	/// IDE's project node starts the solution build of the project, and the build reads the
	/// request back.
	/// </summary>
	public event EventHandler<EntryBase> BuildRequested;

	/// <summary>
	/// Queues a build of the project in the IDE; the build runs after the call returns. A project
	/// that no IDE node hosts has nowhere to build.
	/// </summary>
	protected void RebuildProjectAsync(EntryBase request)
	{
		var handler = BuildRequested ?? throw new InvalidOperationException("No IDE project hosts " + ProjectFilePath + " to build it");
		handler(this, request);
	}

	/// <summary>
	/// After the project's own startup target or app changed: the IDE is asked to make the project
	/// the solution's startup project as well.
	/// </summary>
	protected void SelectMandatoryApplication()
	{
		(Host as Dravidor.ProjectSystems.BaseTypes.IVirtualProjectHost)?.SetAsStartupProject();
	}

	/// <summary>
	/// Releases what the project holds when the IDE closes it. The load state tells the project's
	/// node first that it is unloading.
	/// </summary>
	public virtual void Dispose()
	{
		LoadState = ProjectLoadState.Unloading(LoadState.Mode);
	}

	/// <summary>
	/// The project's directory (for an Arduino project, its sketch directory).
	/// </summary>
	public abstract BrowseSettings ProjectLocation { get; }

	/// <summary>
	/// The file system of a project whose files stay on its build machine, reached there over SSH:
	/// the project's remote paths are deleted and moved through it (the tree's file nodes use it
	/// for a path that is not on this computer); null while the project's files are on this
	/// computer.
	/// </summary>
	public DirectSSHFileSystem RemoteFileSystem { get; protected set; }

	/// <summary>
	/// Opens and saves the project's files that stay on its build machine, for the IDE's project
	/// node (the documents it names with a "://" path); null when the project has none.
	/// </summary>
	public virtual IRemoteFileAccessManager RemoteFileAccessManager => RemoteFileSystem;

	/// <summary>
	/// The files that a build or a configure step read, with their write times, kept beside its
	/// output: the project is up to date while none of them changed.
	/// </summary>
	public const string ChecklistFileName = "UpToDateChecklist.db";

	/// <summary>
	/// The tip that the project found for itself when it loaded (targets it cannot edit).
	/// </summary>
	protected CppProjectEngine.Interfaces.IHighLevelHeaderDiscoveryTip HighLevelTip;

	/// <summary>
	/// The tip that the header discovery bar shows for headers that the code model does not find;
	/// a kind of project that knows why (a missing sdkconfig.h) offers its own, the others the one
	/// they found when they loaded.
	/// </summary>
	public virtual CppProjectEngine.Interfaces.IHighLevelHeaderDiscoveryTip TryGetHighLevelHeaderDiscoveryTip(GalleRio.CppEngine.MissingHeaderFile[] missingHeaders, bool headersChangedSinceLastCall) => HighLevelTip;

	readonly Dictionary<string, int> m_SuppressedPaths = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);

	/// <summary>
	/// Holds back the project's reaction to changes of the given files (the project's own edits:
	/// files it creates, renames or deletes) until the result is disposed.
	/// </summary>
	public virtual IDisposable SuppressChangeNotifications(Priority3 priority, string[] paths)
	{
		string[] fullPaths = paths.EnsureNotNull().Select(p => Path.GetFullPath(p)).ToArray();
		lock (m_SuppressedPaths)
			foreach (var path in fullPaths)
				m_SuppressedPaths[path] = m_SuppressedPaths.TryGetValue(path, out int count) ? count + 1 : 1;

		return new ActionDisposable(() =>
		{
			lock (m_SuppressedPaths)
				foreach (var path in fullPaths)
					if (m_SuppressedPaths.TryGetValue(path, out int count) && --count > 0)
						m_SuppressedPaths[path] = count;
					else
						m_SuppressedPaths.Remove(path);
		});
	}

	/// <summary>
	/// A file of the project that its tree node is about to rename on disk: both names are held
	/// back from change notifications until the returned handle is disposed.
	/// </summary>
	public virtual IDisposable RenameLocalFile(string oldPath, string newPath) => SuppressChangeNotifications(Priority3.Medium, new[] { oldPath, newPath });

	/// <summary>
	/// Files of the project that are about to be deleted (see RenameLocalFile).
	/// </summary>
	public IDisposable DeleteLocalFiles(Priority3 priority, string[] paths) => SuppressChangeNotifications(priority, paths);

	/// <summary>
	/// The project as the package's commands wrap it (ProjectInfoAdapter.Create) while an IDE
	/// project node hosts it (its Host is the node's hierarchy); null before that, when callers go
	/// through the IDE's automation object instead.
	/// </summary>
	public CMakeProjectModel GetCoreProject() => Host is Microsoft.VisualStudio.Shell.Interop.IVsHierarchy ? this : null;

	/// <summary>
	/// The configuration that the IDE has made active (null until it sets one).
	/// </summary>
	public abstract DeviceInfo ActiveConfiguration { get; }

	/// <summary>
	/// The IDE made another configuration of the project active (its solution configuration
	/// changed): the project reads that configuration's code model.
	/// </summary>
	public abstract void SetActiveConfiguration(DeviceInfo configuration);

	/// <summary>
	/// The node at the top of the project's tree (what the IDE's project node shows under the
	/// project): the project's own node, or one that says the project is still being read.
	/// </summary>
	public abstract AnalysisResult CurrentConfigurationNode { get; }

	/// <summary>
	/// The project replaced CurrentConfigurationNode: its IDE node is told on the GUI thread.
	/// </summary>
	protected void OnRootNodeReplaced()
	{
		AppHost.BeginInvoke(() => (Host as Dravidor.ProjectSystems.BaseTypes.IVirtualProjectHost)?.ReportProjectDirectory());
	}

	/// <summary>
	/// The enum whose values the nodes of the project's tree name as their icons (IconPair).
	/// </summary>
	public abstract Type IconIndexType { get; }

	/// <summary>
	/// The command enums that the tree's nodes handle beyond the shell's standard commands (none
	/// unless the project kind has its own).
	/// </summary>
	public virtual Type[] ExportedTypes => null;

	/// <summary>
	/// What a build of the configuration is started with (request, when given, is the build that
	/// asked for it: a test build, a download, a target of the project).
	/// </summary>
	protected abstract VisualGDB.Backend.Subsystems.IDELevelProjectInfoForBuilding GetBuildInfo(DeviceInfo configuration, EntryBase request);

	/// <summary>
	/// Adds the readers of the project's own build output lines (progress, errors) to the parser of
	/// the build log; the parser's own readers handle the rest.
	/// </summary>
	protected virtual void RegisterOutputFilters(BuildLogParser parser)
	{
	}

	/// <summary>
	/// The parser of the build's log, with the project's own readers, writing to the IDE's sink.
	/// </summary>
	public ActionRunnerBase CreateBuildOutput(VisualGDB.Builder.IFormattedBuildLogLineSink sink, ZalmeZa.Building.VirtualProjectBuildType buildType, System.Threading.WaitHandle cancelEvent, IBuildEvents events)
	{
		var requestType = buildType == ZalmeZa.Building.VirtualProjectBuildType.Clean ? VisualGDB.AdvancedBuildLogSinkRequestType.Clean
			: buildType == ZalmeZa.Building.VirtualProjectBuildType.Rebuild ? VisualGDB.AdvancedBuildLogSinkRequestType.Rebuild
			: VisualGDB.AdvancedBuildLogSinkRequestType.Build;
		var parser = new BuildLogParser(sink, BuildLogSinkFactory.CreateBuildLogSink(requestType, ProjectSettings), null, events);
		RegisterOutputFilters(parser);
		return parser;
	}

	/// <summary>
	/// A build waits while the project is being configured (its code model read), as a
	/// configuration waits for the one before it.
	/// </summary>
	public System.Threading.Mutex GetBuildMutex() => ConfigurationMutex;

	/// <summary>
	/// Whether the last build is still current. Without a quick check of its own a project cannot
	/// tell, so it is taken as outdated (and built before it is used).
	/// </summary>
	public virtual bool IsUpToDate(bool quickCheck, DeviceInfo configuration) => false;

	/// <summary>
	/// Builds, rebuilds or cleans the configuration with its build subsystem, reporting to output
	/// (the IDE's build log); a kind of project first waits for what it needs (the Arduino project
	/// for a running code-model query). A failed build throws.
	/// </summary>
	public virtual void WaitForCodeModelThenBuild(ZalmeZa.Building.VirtualProjectBuildType buildType, DeviceInfo configuration, ActionRunnerBase output, System.Threading.WaitHandle cancelEvent, EntryBase entry)
	{
		VisualGDB.Backend.Subsystems.IDELevelProjectInfoForBuilding info = GetBuildInfo(configuration, entry);
		using (var context = new PathSegments(ProjectSettings, AppHost.ActionRunner?.Connections, output, PathSegments.ContextKind.Default, ContextFlags.Default, info, null))
		using (var steps = context.GetSubsystem<BuildSubsystemBase>(true).CreateBuildSteps(context))
		{
			var stopEvent = cancelEvent as System.Threading.EventWaitHandle ?? context.StopEvent;
			bool succeeded = ProjectBuilder.RunPreBuildSteps(context, output as BuildLogParser, buildType != ZalmeZa.Building.VirtualProjectBuildType.Clean) && (buildType == ZalmeZa.Building.VirtualProjectBuildType.Clean
				? steps.Clean(stopEvent)
				: steps.Build(buildType == ZalmeZa.Building.VirtualProjectBuildType.Rebuild, stopEvent));
			output?.SetBuildType(buildType, succeeded);
			if (!succeeded)
				throw new Exception("Build failed");
		}
	}

	/// <summary>
	/// The source-control binding stored with the project; assigning it saves the project file.
	/// </summary>
	public abstract VisualGDB.Backend.Subsystems.Build.CMake.SccInformation SourceControlInfo { get; set; }

	// 016 ProjectNode registers the project with source control and stores its binding through these.
	VisualGDB.Backend.Subsystems.Build.CMake.SccInformation Dravidor.ProjectSystems.BaseTypes.ISourceControlledProject.GetSccInformation() => SourceControlInfo;
	void Dravidor.ProjectSystems.BaseTypes.ISourceControlledProject.SetSccInformation(VisualGDB.Backend.Subsystems.Build.CMake.SccInformation info) => SourceControlInfo = info;

	/// <summary>
	/// What the debugger is told about the project in its active configuration (the startup
	/// target, its arguments and working directory, what is deployed with it).
	/// </summary>
	public abstract VisualGDB.Backend.Subsystems.IDELevelProjectInfoForDebugging GetDebuggingInfo();

	/// <summary>
	/// What the property pages are told about the project in the given configuration (the active
	/// one when none is given).
	/// </summary>
	public abstract VisualGDB.Backend.Subsystems.IDELevelProjectInfoForPropertyEditing GetPropertyEditingInfo(DeviceInfo requestedConfig = null);

	/// <summary>
	/// The context that the project's property pages edit the settings of the project in.
	/// </summary>
	public abstract ProjectConfiguration CreateProjectEditor();

	/// <summary>
	/// The project's files that end with the extension (its Natvis files, for one), as full paths.
	/// </summary>
	public abstract string[] GetFilesWithExtension(string extension);

	/// <summary>
	/// The contents of a file taken before a build step that may overwrite it; Restore puts them
	/// back (with the old time stamp, so that make does not see the file as changed). A file that
	/// did not exist when the snapshot was taken is left as it is.
	/// </summary>
	public class FileSnapshot
	{
		public readonly string FullPath;

		readonly byte[] _Contents;

		readonly DateTime _LastWriteTimeUtc;

		public FileSnapshot(string fullPath)
		{
			FullPath = fullPath;
			if (File.Exists(fullPath))
			{
				_Contents = File.ReadAllBytes(fullPath);
				_LastWriteTimeUtc = File.GetLastWriteTimeUtc(fullPath);
			}
		}

		public void Restore()
		{
			if (_Contents == null)
				return;
			if (File.Exists(FullPath) && File.ReadAllBytes(FullPath).SequenceEqual(_Contents))
				return;
			File.WriteAllBytes(FullPath, _Contents);
			File.SetLastWriteTimeUtc(FullPath, _LastWriteTimeUtc);
		}
	}
}
