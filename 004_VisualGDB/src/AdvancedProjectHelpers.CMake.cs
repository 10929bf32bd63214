/*
 * Shows one CMake build target as a node in a project tree and supplies its child file list,
 * property pages and context-menu commands. The constructor picks an icon from the target type,
 * then TryBindMainModel attaches a target model, installs a TargetPropertyProvider as command
 * handler and settings provider, and rebuilds the children through ListChildSubentries.
 * ListChildSubentries collects source, header and extra files, sorts them into categories and then
 * nests them by CMake source groups, by type, by virtual folder or by path, following the view
 * settings. The nested settings objects edit per-target entries in Host.TargetSettings, keyed by
 * target name, and write them back only when their commit scope is disposed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using VisualGDB.CMakeClient;
using ZalmeZa.CodeModel;
using MeldeTia.Tools;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Debugging;
using Dravidor.ProjectSystems;
using Dravidor.ProjectSystems.BaseTypes;
using Dravidor.GUI.Portable.FilesAndLists;
using VisualGDB.Common_GUI.WPF;

internal partial class CMakeTargetItem : ProjectTreeNode, ITargetNode, IBackendObjectForProjectFolder, IProjectFolderHandlerHost<BuildModel.BuildTarget>, IRenamableNode, IDragDropNode, ProjectItem, IBacktraceSource
{
	/// <summary>
	/// Parsed from the target's FullPath, or ProjectDirectory.Empty when parsing yields no path.
	/// TryBindMainModel checks it against each newly bound model, and the debug and deployment
	/// pages show it.
	/// </summary>
	ProjectDirectory TargetPath;
	/// <summary>
	/// Set once a bound model reports a load error. After that every later TryBindMainModel call
	/// returns false, so the error icon and message stay in place.
	/// </summary>
	bool SourceInvalid;
	bool _Marked;

	/// <summary>
	/// Gates the Debug property page and the debug and set-as-startup commands.
	/// </summary>
	public bool IsExecutable => TargetType == "EXECUTABLE";
	public BuildModel.BuildTarget Target { get; private set; }
	/// <summary>
	/// Returns null for a null target, while GetTargetName needs a non-null target but yields ""
	/// when the definition is missing.
	/// </summary>
	public static string GetRawTargetName(BuildModel.BuildTarget target) => target?.Definition.name;
	public static string GetTargetName(BuildModel.BuildTarget obj) => obj.Definition?.name ?? "";
	public string ActualTargetName => GetTargetName(Target);
	object IBackendObjectForProjectFolder.ModelObject => Target;

	/// <summary>
	/// TargetType is recorded here and compared in TryBindMainModel, so a model whose type has
	/// changed will not rebind to this node. With initializeOnly set, no handler or children exist
	/// until TryBindMainModel is called.
	/// </summary>
	public CMakeTargetItem(BoardKey subsystem, BuildModel.BuildTarget target, bool initializeOnly = false) : base(subsystem, true)
	{
		TargetPath = subsystem.ParsePath(target.FullPath);
		if (TargetPath.Path == null)
			TargetPath = ProjectDirectory.Empty;

		TargetType = target.Definition.type;
		NodeType = NodeKind.Target;
		string targetType = TargetType ?? "";
		switch (targetType)
		{
			case "EXECUTABLE":
				IconKey = CMakeImageIndex.File_Application;
				break;
			case "SHARED_LIBRARY":
				IconKey = CMakeImageIndex.File_SharedLibrary;
				break;
			case "STATIC_LIBRARY":
			case "OBJECT_LIBRARY":
				// Static and object libraries that count as unit-test targets get the test icon
				// instead of the library icon.
				if (BoardKey.IsUnitTestTarget(target))
					IconKey = CMakeImageIndex.UnitTest;
				else
					IconKey = CMakeImageIndex.File_StaticLibrary;
				break;
			default:
				IconKey = CMakeImageIndex.File_Gear;
				break;
		}

		// A debug-only target overrides whatever icon its type chose.
		if (target.DebugOnly != null)
			IconKey = CMakeImageIndex.DebugOnlyTarget;

		if (!initializeOnly)
			TryBindMainModel(target);
	}

	/// <summary>
	/// Returns null when there is no virtual folder, no files, or nothing was grouped, and callers
	/// then fall back to BuildFolderTree. Otherwise it returns the folder children followed by the
	/// files still left in the dictionary.
	/// </summary>
	IEnumerable<ExtraTargets> GroupByVirtualFolders(IEnumerable<IndexedItems<BoardKey, CMakeImageIndex, BuildModel.BuildTarget>.SourceFileItem> sourceFiles, VirtualSourceFolder sourceFolder, string relativeCategoryPath)
	{
		if (sourceFolder == null || sourceFiles == null)
			return null;

		// Keys are the paths from FindExistingVirtualFilePath, or the file's own path when none is
		// found. Files without a virtual path therefore keep separate keys.
		var initialDictionary = sourceFiles.ToOverridingDictionary(k => PhysicalPath(k), VirtualSourceFolder.PathComparer.Instance);
		int initialCount = initialDictionary.Count;

		var res = sourceFolder.CreateBackendObjectRecursively(Host, Target, initialDictionary, relativeCategoryPath);
		// An unchanged dictionary size together with no subfolders means the virtual folder added
		// no structure.
		if (sourceFolder.Subfolders.Count == 0 && initialDictionary.Count == initialCount)
			return null;

		return res.Children.Concat(initialDictionary.Values.Cast<ExtraTargets>());
	}

	protected virtual TargetPropertyProvider CreateDebugHandler() => new TargetPropertyProvider(this);

	/// <summary>
	/// Target is replaced before the checks run, so a rejected model still becomes the current
	/// Target. Binding succeeds only when TargetPath starts with the model's FullPath, the type
	/// still equals the one seen in the constructor, and no earlier load error was recorded.
	/// </summary>
	public override bool TryBindMainModel(object obj)
	{
		var thisTarget = obj as BuildModel.BuildTarget;
		if (thisTarget == null)
			return false;
		Target = thisTarget;

		if (!TargetPath.StartsWith(thisTarget.FullPath) || thisTarget.Definition.type != TargetType || SourceInvalid)
			return false;

		var handler = CreateDebugHandler();
		CommandHandler = handler;
		SettingsProvider = handler;

		// The long description prefers the CTest TEST_FRAMEWORK_NAME property for unit-test
		// targets, then the raw target name when ambiguous-target detection is on, otherwise none.
		if (BoardKey.IsUnitTestTarget(thisTarget)
		    && Host.TestResults is CTestResults tests
		    && CTestHelpers.GetTestProperty(tests, thisTarget.Definition.name, "TEST_FRAMEWORK_NAME") is string testFrameworkName)
		{
			LongDescription = testFrameworkName;
		}
		else if (!string.IsNullOrEmpty(thisTarget.Definition?.name) && SdkServices.Instance.Settings.CMake.DetectAmbiguousTargets)
		{
			LongDescription = thisTarget.Definition.name;
		}
		else
		{
			LongDescription = null;
		}

		// Children are rebuilt before the load-error check, so a failing target still lists its
		// files, but the error message replaces the description chosen above.
		UpdateDirectoryEntries(ListChildSubentries(false));

		if (thisTarget.Definition?.LoadError is System.Exception ex)
		{
			LongDescription = ex.Message;
			IconKey = CMakeImageIndex.Error;
			SourceInvalid = true;
		}

		return true;
	}

	protected virtual void ApplyModifications(ref IndexedItems<BoardKey, CMakeImageIndex, BuildModel.BuildTarget>.SourceFileItem[] files)
	{ }

	/// <summary>
	/// Builds the file list in a fixed order: compiled sources without object-file link inputs,
	/// then discovered headers, then AdditionalFiles not already present, then the
	/// ApplyModifications hook. Every file gets an icon and a category folder, even when filesOnly
	/// returns the flat list. The result is nested as the view settings ask, extra artifacts are
	/// appended, and FilterComponentItems has the last word.
	/// </summary>
	public IEnumerable<ExtraTargets> ListChildSubentries(bool filesOnly = false)
	{
		var target = Target;

		var resolver = new PathResolver(target.SourceDirectory, Host.SourcePathOptions);
		var flagsResolver = new FileFlagsResolver(Host.TestResults);

		// One FileFlagsResolver is shared by all files, so its per-compile-group cache covers the
		// whole target.
		var files = target.SourceFiles.Where(f => !IsObjectFile(f)).ArraySelect(f => new IndexedItems<BoardKey, CMakeImageIndex, BuildModel.BuildTarget>.SourceFileItem(f.Path.Resolve(resolver), Target, flagsResolver.GetFlags(f)) { Source = f });

		var headers = Host.Subsystem.GetHeaderDiscoveryResult(target);
		if ((headers?.Headers?.Count ?? 0) > 0)
		{
			var headerFiles = headers.Headers.Select(h => resolver.GetFile(h)).Select(f => new IndexedItems<BoardKey, CMakeImageIndex, BuildModel.BuildTarget>.SourceFileItem(f, Target, SourceFileFlags.Default));
			files = files.Concat(headerFiles).ToArray();
		}

		if (target.AdditionalFiles != null)
		{
			// AdditionalFiles entries are compared against the existing items' File values before
			// being resolved, so a file already listed as a source is not added twice.
			var existingFiles = files.Select(f => f.File).ToHashSet(null);
			files = files.Concat(target.AdditionalFiles.Where(f => !existingFiles.Contains(f)).Select(f => new IndexedItems<BoardKey, CMakeImageIndex, BuildModel.BuildTarget>.SourceFileItem(f.Resolve(resolver), Target, SourceFileFlags.Default))).ToArray();
		}

		ApplyModifications(ref files);

		var categorizedFilesMap = new Dictionary<string, IndexedItems<BoardKey, CMakeImageIndex, BuildModel.BuildTarget>.SourceFolderItem>();
		var fallbackCategory = SourceFileCategories.SourceFileCategory.MakeFallbackCategory(CMakeImageIndex.File_Generic);

		if (!Host.TryGetVirtualFolder(target, ProjectHost.DefaultPaths.SourceRoot, out VirtualSourceFolder sourceFolder, false))
			sourceFolder = null;

		foreach (var file in files)
		{
			// The category is looked up by bare file name, for example "main.cpp". A name that no
			// category matches falls into the fallback category with the generic file icon.
			var category = Host.Presentation.Categories.Find(PathUtils.GetFileName(file.Path)) ?? fallbackCategory;
			if (!categorizedFilesMap.TryGetValue(category.FilterName, out var folder))
				folder = categorizedFilesMap[category.FilterName] = new IndexedItems<BoardKey, CMakeImageIndex, BuildModel.BuildTarget>.SourceFolderItem(category, target);

			// Icon priority: excluded-from-build wins over coverage, which wins over the category
			// icon.
			if (file.HasFlag(SourceFileFlags.ExcludedFromBuild))
				file.IconKey = CMakeImageIndex.File_CPP_Excluded_From_Build;
			else if (file.HasFlag(SourceFileFlags.WithCoverage))
				file.IconKey = CMakeImageIndex.File_CPP_With_Coverage;
			else
				file.IconKey = category.AssignedIconKey;

			folder.Files.Add(file);
		}

		IEnumerable<ExtraTargets> result;

		if (filesOnly)
			result = files;
		else
		{
			var groupingOptions = Host.GroupingOptions;

			// CMake source groups take precedence over every other grouping, but only when the
			// definition is a File API target that actually has source groups.
			if (Host.ViewSettings.FollowCMakeSourceGroups && (object)target.Definition is Dravidor.ProjectSystems.CMake.Session.CMakeFileAPIModel.Target t && t.sourceGroups != null && t.sourceGroups.Length > 0)
				result = ConvertSourceGroupsToFolders(files);
			else if (Host.ViewSettings.GroupSourcesByTypes)
			{
				if (Host.ViewSettings.GroupSourcesByPaths)
				{
					foreach (var folder in categorizedFilesMap.Values)
					{
						// Only SourceFileItem entries go through virtual-folder grouping. Other
						// entries already in the category folder are appended unchanged after the
						// grouped result.
						var children = GroupByVirtualFolders(folder.Files.OfType<IndexedItems<BoardKey, CMakeImageIndex, BuildModel.BuildTarget>.SourceFileItem>(), sourceFolder, folder.FilterName)?.Concat(folder.Files.Where(f => !(f is IndexedItems<BoardKey, CMakeImageIndex, BuildModel.BuildTarget>.SourceFileItem)));
						if (children != null)
							folder.Files = children.ToList();
						else
							folder.Files = BuildFolderTree(Host.ViewSettings.GroupSourcesByPaths, new PathResolver(target.SourceDirectory, PathOptions.Relative), folder.Files, Target, groupingOptions, headers?.SearchDirectories, new VirtualFolderIdentity(target, folder)).ToList();
					}
				}

				// Category folders are shown in their Order, not in the order files were met.
				result = categorizedFilesMap.Values.OrderBy(f => f.Order).Cast<ExtraTargets>();
			}
			else
			{
				var children = GroupByVirtualFolders(files, sourceFolder, null);
				result = children ?? BuildFolderTree(Host.ViewSettings.GroupSourcesByPaths, new PathResolver(target.SourceDirectory, PathOptions.Relative), files, Target, groupingOptions, headers?.SearchDirectories, null);
			}
		}

		if (target.AdditionalArtifacts != null && target.AdditionalArtifacts.Length != 0)
			result = result.Concat(target.AdditionalArtifacts.Cast<ExtraTargets>());

		FilterComponentItems(ref result);
		return result;
	}

	/// <summary>
	/// Only link inputs ending in .o or .obj, compared case-insensitively, are removed. For example
	/// "util.OBJ" gives ".obj" and is dropped, while a .o that is not a link input stays and is
	/// flagged later by FileFlagsResolver.
	/// </summary>
	private bool IsObjectFile(BuildModel.TargetFiles.TargetFile f)
	{
		if (!f.IsLinkInput)
			return false;

		var ext = PathUtils.GetExtension(f.Path.RawPath)?.ToLower();
		return ext == ".o" || ext == ".obj";
	}

	/// <summary>
	/// Files named by an Ungrouped layout rule stay out of the folder tree but remain in the path
	/// map, so they come out at root level after the folder children. Files with a TargetFile
	/// source go under their source group's name, and headers and additional files go to the root.
	/// The flat array is returned when the tree produced no subfolders and the path map still holds
	/// one entry per file.
	/// </summary>
	private IEnumerable<ExtraTargets> ConvertSourceGroupsToFolders(IndexedItems<BoardKey, CMakeImageIndex, BuildModel.BuildTarget>.SourceFileItem[] files)
	{
		var fakeRoot = new VirtualFolderTree(null);
		var paths = new Dictionary<string, IndexedItems<BoardKey, CMakeImageIndex, BuildModel.BuildTarget>.SourceFileItem>(FileNameComparer.Instance);

		var layout = Target.FolderLayout;
		var ungroupedFiles = layout?.Rules?.Where(r => r.Kind == BuildModel.FolderRuleKind.Ungrouped).SelectMany(r => r.Files.EnsureNotNull()).ToHashSet2(FileNameComparer.Instance);

		foreach (var file in files)
		{
			if (ungroupedFiles?.Contains(file.Path) != true)
			{
				if (file.Source is BuildModel.TargetFiles.TargetFile targetFile)
					fakeRoot.CreateFolderRecursively(targetFile.SourceGroup?.Definition.name).Files.Add(file.Path);
				else
					fakeRoot.Files.Add(file.Path);
			}
			paths[file.Path] = file;
		}

		// The layout is applied only after all files are placed, so its rules act on the complete
		// source-group tree.
		if (Target.FolderLayout != null)
			fakeRoot.ApplyLayout(Target.FolderLayout);

		var converted = fakeRoot.CreateBackendObjectRecursively(Host, Target, paths, "(root)");
		if (converted.Subfolders.Length == 0 && paths.Count == files.Length)
			return files;

		return converted.Children.Concat(paths.Values.Cast<ExtraTargets>());
	}

	/// <summary>
	/// Prepends the target's PrefixItems ahead of all other children. Overrides can replace or
	/// filter the list.
	/// </summary>
	protected virtual void FilterComponentItems(ref IEnumerable<ExtraTargets> files)
	{
		files = Target.PrefixItems.Concat(files);
	}

	protected virtual void AddDebugSettings(List<PropertyPageInfo> pages)
	{ }

	public TargetDebugSettingsObject DebugSettings { get; private set; }

	/// <summary>
	/// Debug-only targets get a single Debug page. Other targets get Debug only when executable,
	/// then Headers, Deployment when the host supports it, the subsystem's pages, Advanced, and
	/// finally whatever AddDebugSettings adds. DebugSettings is assigned as a side effect whenever
	/// a Debug page is created.
	/// </summary>
	public override SelectionTagBase CreatePropertiesObject()
	{
		SelectionTag selectionState;

		if (Target?.DebugOnly != null)
		{
			selectionState = new SelectionTag(new DebugOnlyBrowseObject(this), DisplayName, "Debug-only Target Properties");
			selectionState.PropertyPages = new PropertyPageInfo[] {
				new PropertyPageInfo { Object = DebugSettings = new TargetDebugSettingsObject(this), Icon = Host.Presentation.PageIcons.Debug, Title = "Debug" }
			};
		}
		else
		{
			var additionalPages = Host.Subsystem.GetPropertyPages(this, null, out Scanner.ScanResult locationInfo);
			selectionState = new SelectionTag(new BrowseObject(this, locationInfo), DisplayName, "CMake Target Properties");

			List<PropertyPageInfo> pages = new List<PropertyPageInfo>();

			if (IsExecutable)
				pages.Add(new PropertyPageInfo { Object = DebugSettings = new TargetDebugSettingsObject(this), Icon = Host.Presentation.PageIcons.Debug, Title = "Debug" });

			pages.Add(new PropertyPageInfo { Object = new TargetHeaderSettingsObject(this), Icon = Host.Presentation.PageIcons.Headers, Title = "Headers (Files Window)" });

			if (Host.SupportsDeployment)
				pages.Add(new PropertyPageInfo { Object = new TargetDeploymentSettingsObject(this), Icon = Host.Presentation.PageIcons.Deployment, Title = "Deployment" });

			pages.AddRange(additionalPages);
			pages.Add(new PropertyPageInfo { Object = new TargetAdvancedSettingsObject(this), Icon = Host.Presentation.PageIcons.Advanced, Title = "Advanced" });

			AddDebugSettings(pages);

			selectionState.PropertyPages = pages.ToArray();
		}

		return selectionState;
	}

	public override string ToString() => Target?.Definition?.name ?? "(unknown target)";

	public void SetMarked(bool value)
	{
		_Marked = value;
	}

	public virtual BacktraceState BacktraceStatus
	{
		get
		{
			// Debug-only targets always count as available; other targets need a source path on
			// their first backtrace entry.
			if (Target?.DebugOnly == null && Target?.Backtrace?.FirstOrDefault().RawFilePath == null)
				return BacktraceState.Missing;

			return BacktraceState.Available;
		}
	}

	/// <summary>
	/// Unlike BacktraceStatus, this ignores debug-only status and looks only at the first backtrace
	/// entry.
	/// </summary>
	public virtual bool HasBacktrace => Target?.Backtrace?.FirstOrDefault().RawFilePath != null;

	public virtual string ProjectPath => Host.Subsystem.GetProjectPath(Target);

	BuildModel.BuildTarget IProjectFolderHandlerHost<BuildModel.BuildTarget>.Model => Target;

	/// <summary>
	/// A debug-only target is deleted by rewriting the project settings without every entry that
	/// has the same path, then notifying and refreshing the tree. Other targets are deleted by the
	/// subsystem, which receives the prompt flag.
	/// </summary>
	public virtual void Delete(bool prompt)
	{
		if (Target?.DebugOnly != null)
		{
			var settings = Host.ProjectModeSettings;
			settings.DebugOnlyTargets = Host.ProjectModeSettings.DebugOnlyTargets?.Where(IsNonVariableDebugOnlyTarget).ToArray();
			Host.NotifyProjectSettingsChanged();
			Host.RefreshProjectTree();
			return;
		}

		Host.Subsystem.DeleteTarget(Target, prompt);
	}

	public virtual void Rename(string newName)
	{
		Host.Subsystem.RenameTarget(Target, newName);
	}

	public void SetComment(string comment)
	{
	}

	/// <summary>
	/// Dragging is allowed only when every item is a target node, which includes an empty
	/// selection.
	/// </summary>
	public DragDropMode GetDragEffect(IEnumerable<IBackendObjectForProjectFolder> items)
	{
		if (items.FirstOrDefault(i => !(i is CMakeTargetItem)) != null)
			return DragDropMode.None;

		return DragDropMode.Allowed;
	}

	/// <summary>
	/// Files can be dropped only when no session is active, at least one item is a source or
	/// external file node, and a target is bound.
	/// </summary>
	public DragDropMode GetDropEffect(IEnumerable<IBackendObjectForProjectFolder> items)
	{
		if (((ProjectHost)Host).ActiveSession == null)
		{
			if (items.Any(i => i is SourceFileNode || i is ExternalFileNode) && Target != null)
				return DragDropMode.Allowed;
		}

		return DragDropMode.None;
	}

	public void Drop(IEnumerable<IBackendObjectForProjectFolder> items, DragDropMode mode)
	{
		ExternalFileNode.AddItemsToTarget(Host, Target, "", items);
	}

	/// <summary>
	/// Prefers the file's existing virtual path and falls back to its real path, so
	/// GroupByVirtualFolders keys files by where they already sit in the virtual tree.
	/// </summary>
	private string PhysicalPath(IndexedItems<BoardKey, CMakeImageIndex, BuildModel.BuildTarget>.SourceFileItem item) => Host.FindExistingVirtualFilePath(item) ?? item.Path;

	/// <summary>
	/// True for entries whose path differs from this target's, so filtering with it keeps all
	/// debug-only targets except this one.
	/// </summary>
	bool IsNonVariableDebugOnlyTarget(DebugOnlyTarget t) => t.Path != Target.DebugOnly.Path;

	/// <summary>
	/// Read-only values shown in the property grid for a normal target. DeclarationLocation falls
	/// back to "(unknown)" when the subsystem returned no scan result.
	/// </summary>
	public class BrowseObject
	{
		CMakeTargetItem _Item;
		Scanner.ScanResult _LocationInfo;

		public BrowseObject(CMakeTargetItem item, Scanner.ScanResult locationInfo)
		{
			_Item = item;
			_LocationInfo = locationInfo;
		}

		public string Name => _Item.DisplayName;
		public string Type => _Item.Target?.Definition.type;
		public string FullPath => _Item.Target?.FullPath;
		public string SourceDirectory => _Item.Target?.SourceDirectory;
		public string BuildDirectory => _Item.Target?.BuildDirectory;
		public string DeclarationLocation => _LocationInfo?.File.ToString() ?? "(unknown)";
		public string MatchingLayoutRuleName => _LocationInfo?.MatchingRule?.Rule.Name;
		public string RawName => _Item.Target?.Definition?.name;
	}

	public class DebugOnlyBrowseObject
	{
		CMakeTargetItem _Item;

		public DebugOnlyBrowseObject(CMakeTargetItem targetItem)
		{
			_Item = targetItem;
		}

		/// <summary>
		/// Shows "???" when no debug-only path can be reached.
		/// </summary>
		public string Path => _Item?.Target?.DebugOnly?.Path ?? "???";
	}

	/// <summary>
	/// Computes per-file flags and caches the compile-group part, so each group's command fragments
	/// are scanned once per listing.
	/// </summary>
	private class FileFlagsResolver
	{
		Dictionary<BuildModel.TargetFiles.CompileGroupInfo, SourceFileFlags> iterationMatch;
		CTestResults _TestResults;

		public FileFlagsResolver(CTestResults testResults)
		{
			iterationMatch = new Dictionary<BuildModel.TargetFiles.CompileGroupInfo, SourceFileFlags>();
			_TestResults = testResults;
		}

		/// <summary>
		/// An explicit ExcludedFromBuild value on the file overrides the group result in either
		/// direction; a null value keeps the group result.
		/// </summary>
		public SourceFileFlags GetFlags(BuildModel.TargetFiles.TargetFile file)
		{
			var result = MatchIterations(file);

			if (file.ExcludedFromBuild is bool excluded)
			{
				if (excluded)
					result |= SourceFileFlags.ExcludedFromBuild;
				else
					result &= ~SourceFileFlags.ExcludedFromBuild;
			}

			return result;
		}

		/// <summary>
		/// A file with no compile group gets ExcludedFromBuild only when its extension counts as an
		/// object file, and Default otherwise.
		/// </summary>
		SourceFileFlags MatchIterations(BuildModel.TargetFiles.TargetFile file)
		{
			if (file.CompileGroup == null)
			{
				if (ProjectHost.IsObjectFileNameExtension(file.Path.RawPath))
					return SourceFileFlags.ExcludedFromBuild;
				return SourceFileFlags.Default;
			}

			if (!iterationMatch.TryGetValue(file.CompileGroup, out var result))
			{
				result = SourceFileFlags.Default;
				string coverageFlag = "-coverage";
				foreach (var fragment in file.CompileGroup.Definition?.compileCommandFragments ?? new Dravidor.ProjectSystems.CMake.Session.CMakeFileAPIModel.TargetBase.CommandFragment[0])
				{
					if (fragment.fragment != null)
					{
						// A match counts only at the start of a fragment or after whitespace. For
						// "-O0 -coverage" the match at position 4 follows a space and sets
						// WithCoverage, while for "-fprofile-coverage" the match at position 9
						// follows 'e' and is ignored.
						int pos = fragment.fragment.IndexOf(coverageFlag);
						if (pos != -1)
						{
							if (pos == 0 || char.IsWhiteSpace(fragment.fragment[pos - 1]))
								result |= SourceFileFlags.WithCoverage;
						}
					}
				}
				iterationMatch[file.CompileGroup] = result;
			}
			return result;
		}
	}

	/// <summary>
	/// Gives a category folder an identity made of the target's UniqueID plus the category filter
	/// name, so the same category under two targets gets two identities.
	/// </summary>
	private class VirtualFolderIdentity : ITrackedDirectory
	{
		BuildModel.BuildTarget _Target;
		IndexedItems<BoardKey, CMakeImageIndex, BuildModel.BuildTarget>.SourceFolderItem _Folder;

		public VirtualFolderIdentity(BuildModel.BuildTarget target, IndexedItems<BoardKey, CMakeImageIndex, BuildModel.BuildTarget>.SourceFolderItem folder)
		{
			_Target = target;
			_Folder = folder;
		}

		public string FolderUri => "tfolder://[" + _Target.UniqueID + "]/" + _Folder.FilterName;
	}

	public partial class TargetDebugSettingsObject : CaptionOverrideDummyObject
	{
		/// <summary>
		/// Edits the Debug part of this target's stored settings, keyed by ActualTargetName.
		/// Disposing the scope from CreateCommitScope runs EndCommit, which stores the settings and
		/// notifies the host only when they no longer equal the value captured here.
		/// </summary>
		public TargetDebugSettingsObject(CMakeTargetItem targetItem)
		{
			_Target = targetItem;
			_Settings = _Target.Host.TargetSettings.GetOrDefault(targetItem.ActualTargetName).Debug;
			_InitialSettings = _Settings;
		}

		public void UpdateDebugArgs(string args)
		{
			_Settings.Arguments = args;
		}

		public IDisposable CreateCommitScope()
		{
			return new DisposeHelper(EndCommit);
		}

		[Caption("Debugged Application", "Contains the target path reported by CMake. This path will be substituted to $(SelectedCMakeTarget) when this target is debugged.")]
		public string DebuggedApplication => _Target.TargetPath.Path;

		[Caption("Command Line Arguments", "Specifies the arguments to the target. They will be substituted to $(SelectedCMakeTargetArgs) when this target is debugged.")]
		public string DebugArguments
		{
			get { return _Settings.Arguments; } set { _Settings.Arguments = value; }
		}

		[Caption("Working Directory", "Specifies the working directory when launching the target. Will be subsitituted to $(SelectedCMakeTargetLaunchDir) when this target is debugged. Empty value defaults to the directory where the target is located.")]
		public string WorkingDirectory
		{
			get { return _Settings.WorkingDirectory; } set { _Settings.WorkingDirectory = value; }
		}

		void EndCommit()
		{
			if (!_Settings.Equals(_InitialSettings))
			{
				// Stored settings are read again at commit time so that only the Debug part is
				// replaced and other parts saved meanwhile are kept.
				var oldSettings = _Target.Host.TargetSettings.GetOrDefault(_Target.ActualTargetName);
				oldSettings.Debug = _Settings;
				oldSettings.TargetID = _Target.ActualTargetName;
				_Target.Host.TargetSettings[_Target.ActualTargetName] = oldSettings;
				_Target.Host.NotifyProjectSettingsChanged();
			}
		}
	}

	public partial class TargetHeaderSettingsObject : CaptionOverrideDummyObject
	{
		/// <summary>
		/// Header settings are stored under the name of the target that ResolveTarget picks for
		/// header lookup, which may not be this node's own target.
		/// </summary>
		public TargetHeaderSettingsObject(CMakeTargetItem targetItem)
		{
			_Target = targetItem;
			_Settings = _Target.Host.TargetSettings.GetOrDefault(TargetKey);
		}

		string TargetKey
		{
			get
			{
				var tmp = _Target.Target;
				_Target.Host.Subsystem.ResolveTarget(ref tmp, TargetSubsystemBase.LookupKind.Headers);
				return CMakeTargetItem.GetTargetName(tmp);
			}
		}

		public IDisposable CreateCommitScope()
		{
			return new DisposeHelper(EndCommit);
		}

		[Caption("Header Files in Solution Explorer", "Allows VisualGDB to automatically discover header files in specified directories.")]
		public CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode HeaderDiscoveryMode
		{
			get { return _Settings.HeaderDiscoveryMode; }
			set { _Settings.HeaderDiscoveryMode = value; }
		}

		[Caption("Header Directories for Solution Explorer", "Specifies header directories separated by ';' (absolute or relative to the target directory) where VisualGDB will search for header files. Leave empty to use the target directory.")]
		public string HeaderDirectories
		{
			get { return string.Join(";", _Settings.AlternateHeaderDirectories ?? new string[0]); }
			// Empty entries are dropped, so "inc;;src" becomes two directories. A null value
			// stores null, which the getter and EndCommit treat as an empty list.
			set { _Settings.AlternateHeaderDirectories = value?.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries); }
		}

		/// <summary>
		/// Compares the discovery mode and directory list with what is stored now, treating null
		/// lists as empty, and refreshes the tree on change because both settings change which
		/// headers appear as children.
		/// </summary>
		void EndCommit()
		{
			string key = TargetKey;
			var oldSettings = _Target.Host.TargetSettings.GetOrDefault(key);
			oldSettings.TargetID = key;

			if (oldSettings.HeaderDiscoveryMode != _Settings.HeaderDiscoveryMode || !Enumerable.SequenceEqual<string>(_Settings.AlternateHeaderDirectories ?? new string[0], oldSettings.AlternateHeaderDirectories ?? new string[0]))
			{
				oldSettings.AlternateHeaderDirectories = _Settings.AlternateHeaderDirectories;
				oldSettings.HeaderDiscoveryMode = _Settings.HeaderDiscoveryMode;

				_Target.Host.TargetSettings[key] = oldSettings;
				_Target.Host.NotifyProjectSettingsChanged();
				_Target.Host.RefreshProjectTree();
			}
		}
	}

	public partial class TargetAdvancedSettingsObject : CaptionOverrideDummyObject
	{
		private partial class VariablesPropertyImpl : VariableListPropertyImpl
		{
			/// <summary>
			/// Shows the additional internal variables as one ';'-joined string. Assigning
			/// EditLinkText opens a list editor instead of parsing the value.
			/// </summary>
			public VariablesPropertyImpl(TargetAdvancedSettingsObject obj)
			{
				_Object = obj;
			}

			public object[] SuggestedValues => new[] { EditLinkText };

			public object Value
			{
				get { return string.Join(";", _Object._Settings.AdditionalInternalVariables.EnsureNotNull().ArraySelect(v => v.ToString())); }
				set
				{
					if (value?.ToString() == EditLinkText)
					{
						var res = ListEditWindow.Run("Edit Additional Internal Variables",
							   ListType.Variable,
							   _Object._Settings.AdditionalInternalVariables.EnsureNotNull().ArraySelect(v => v.ToString())
							, ';');

						// A null result from the editor leaves the variables unchanged; otherwise
						// blank lines are dropped before each entry is parsed.
						if (res != null)
							_Object._Settings.AdditionalInternalVariables = res.Where(x => x != "").ArraySelect(s => PropertyDictionary.KeyValue.FromString(s));
					}
					else
						_Object._Settings.AdditionalInternalVariables = (value?.ToString()?.Split(';')).EnsureNotNull().Where(x => x != "").ArraySelect(s => PropertyDictionary.KeyValue.FromString(s));
				}
			}

			public bool SupportsCustomValues => true;
			/// <summary>
			/// Always false, so the grid never treats the value as a default.
			/// </summary>
			public bool IsDefaultValue(object value)
			{
				return false;
			}
		}

		/// <summary>
		/// Copies this target's whole settings record. EndCommit writes back only the alternate
		/// build name and the variable list.
		/// </summary>
		public TargetAdvancedSettingsObject(CMakeTargetItem targetItem)
		{
			_Target = targetItem;
			_Settings = _Target.Host.TargetSettings.GetOrDefault(targetItem.ActualTargetName);

			AdditionalVariables = new VariablesPropertyImpl(this);
		}
		public IDisposable CreateCommitScope()
		{
			return new DisposeHelper(EndCommit);
		}

		[Caption("Alternate Name for Building", "Specifies the name that will be passed to Make/Ninja when building this target via context menu in Solution Explorer.")]
		public string AlternateNameForBuilding
		{
			get { return _Settings.AlternateNameForBuilding; }
			set { _Settings.AlternateNameForBuilding = value; }
		}

		void EndCommit()
		{
			var s = _Target.Host.TargetSettings.GetOrDefault(_Target.ActualTargetName);
			s.TargetID = _Target.ActualTargetName;
			// Variable lists are compared element by element with nulls treated as empty, and the
			// tree is refreshed on any change.
			if (s.AlternateNameForBuilding != _Settings.AlternateNameForBuilding || !Enumerable.SequenceEqual<PropertyDictionary.KeyValue>(s.AdditionalInternalVariables.EnsureNotNull(), _Settings.AdditionalInternalVariables.EnsureNotNull()))
			{
				s.AlternateNameForBuilding = _Settings.AlternateNameForBuilding;
				s.AdditionalInternalVariables = _Settings.AdditionalInternalVariables;
				_Target.Host.TargetSettings[_Target.ActualTargetName] = s;
				_Target.Host.NotifyProjectSettingsChanged();
				_Target.Host.RefreshProjectTree();
			}
		}
	}

	public partial class TargetDeploymentSettingsObject : CaptionOverrideDummyObject
	{
		/// <summary>
		/// Edits the Deployment part of this target's settings. Like the debug page it commits only
		/// when the settings differ from the value captured here.
		/// </summary>
		public TargetDeploymentSettingsObject(CMakeTargetItem targetItem)
		{
			_Target = targetItem;
			_Settings = _Target.Host.TargetSettings.GetOrDefault(targetItem.ActualTargetName).Deployment;
			_InitialSettings = _Settings;
		}
		public IDisposable CreateCommitScope()
		{
			return new DisposeHelper(EndCommit);
		}

		[Caption("Build Path", "Specifies the path to the target on the build machine.")]
		public string BuildPath
		{
			get { return _Target.TargetPath.Path; }
		}

		[Caption("Deployment Path", "Specifies the path where the target will be deployed.")]
		public string DeploymentPath
		{
			// An unset path is shown as "$(DeployDir)/%(FileName)", and assigning it stores that
			// text explicitly.
			get { return _Settings.Path ?? "$(DeployDir)/%(FileName)"; }
			set { _Settings.Path = value; }
		}

		[Caption("Deployment Mode", "Specifies how the target will be deployed.")]
		public RemoteDebugSubsystemSettings.DeploymentCondition DeploymentMode
		{
			get { return _Settings.Mode; }
			set { _Settings.Mode = value; }
		}

		[Caption("Deploy If Not Referenced", "If this setting is enabled, the target will be deployed even if it's not referenced by the target that is being debugged.")]
		public bool DeployIfNotSpecificallyReferenced
		{
			get { return _Settings.DeployIfNotSpecificallyReferenced; }
			set { _Settings.DeployIfNotSpecificallyReferenced = value; }
		}

		[Caption("Deploy Versioned Binaries", "If this setting is enabled, the versioned copy of the library (libNAME.so.version) will be deployed as well.")]
		public bool DeployVersionedBinaries
		{
			// The stored flag is negative, so the property inverts it in both directions.
			get { return !_Settings.DoNotDeployVersionedBinaries; }
			set { _Settings.DoNotDeployVersionedBinaries = !value; }
		}

		[Caption("Additional Names for Deployment", "Specifies additional names of the library (e.g. libNAME.so.version) that will be deployed together with the main instance, separated by ';'.")]
		public string AdditionalNamesForDeployment
		{
			get { return _Settings.AdditionalNamesForDeplyoment; }
			set { _Settings.AdditionalNamesForDeplyoment = value; }
		}

		void EndCommit()
		{
			if (!_Settings.Equals(_InitialSettings))
			{
				var oldSettings = _Target.Host.TargetSettings.GetOrDefault(_Target.ActualTargetName);
				oldSettings.Deployment = _Settings;
				oldSettings.TargetID = _Target.ActualTargetName;
				_Target.Host.TargetSettings[_Target.ActualTargetName] = oldSettings;
				_Target.Host.NotifyProjectSettingsChanged();
			}
		}
	}

	protected class TargetPropertyProvider : TargetCommandHandler<BoardKey, BuildModel.BuildTarget>, ICommandTarget, ISettingsPropertySource
	{
		CMakeTargetItem _Item;

		/// <summary>
		/// Commands listed here get their answer directly; all others, including ReloadTarget and
		/// StartWithoutDebugging, are decided by the base handler. Set-as-debug-target and start or
		/// quick debugging need an executable, and opening a terminal needs an active session.
		/// </summary>
		public override bool? QueryEnabledState(object command)
		{
			if (command is VirtualFileCommandIDs cmd)
			{
				switch (cmd)
				{
					case VirtualFileCommandIDs.SetAsDebugTarget:
						return _Item.IsExecutable;
					case VirtualFileCommandIDs.OpenSourceDirectory:
					case VirtualFileCommandIDs.OpenBuildDirectory:
						return true;
					case VirtualFileCommandIDs.OpenTerminal:
						return ((ProjectHost)Host).ActiveSession != null;
					case VirtualFileCommandIDs.Build:
					case VirtualFileCommandIDs.Rebuild:
					case VirtualFileCommandIDs.Clean:
					case VirtualFileCommandIDs.EditTarget:
						return true;
					case VirtualFileCommandIDs.Deploy:
						return true;
					case VirtualFileCommandIDs.Disable:
						return Host.Subsystem.CanSetTargetEnabled(BoundTarget, false, null);
					case VirtualFileCommandIDs.Enable:
						return Host.Subsystem.CanSetTargetEnabled(BoundTarget, true, null);
				}
			}
			else if (command is DebugCommandIDs debugCmd)
			{
				switch (debugCmd)
				{
					case DebugCommandIDs.QuickDebug:
					case DebugCommandIDs.StartDebugging:
						return _Item.IsExecutable;
					case DebugCommandIDs.Attach:
						return true;
				}
			}

			return base.QueryEnabledState(command);
		}

		/// <summary>
		/// The handler is bound to item.Target as it is at construction time.
		/// </summary>
		public TargetPropertyProvider(CMakeTargetItem item) : base(item.Host, item.Target, null)
		{
			_Item = item;
			BuildActionMenuItem = VirtualFileCommandIDs.BuildDefault;
		}

		/// <summary>
		/// The base ExecuteCommand runs after the local switch for every command, so commands
		/// without a case here, such as QuickDebug, are left to it.
		/// </summary>
		public override void ExecuteCommand(ICommandSource context, object command)
		{
			var host = Host;

			if (command is VirtualFileCommandIDs cmd)
			{
				switch (cmd)
				{
					case VirtualFileCommandIDs.SetAsDebugTarget:
						host.SetStartupTarget(_Item);
						break;
					case VirtualFileCommandIDs.OpenBuildDirectory:
						Host.Subsystem.OpenBuildDirectory(BoundTarget);
						break;
					case VirtualFileCommandIDs.OpenSourceDirectory:
						Host.Subsystem.OpenSourceDirectory(BoundTarget);
						break;
					case VirtualFileCommandIDs.OpenTerminal:
						SdkServices.Instance.Shell.Run(Host.Owner, new ShellCommand.Terminal(BoundTarget.SourceDirectory), null);
						break;
					case VirtualFileCommandIDs.Build:
						Host.Build(BoundTarget, ZalmeZa.Building.VirtualProjectBuildType.Build, false, false, false);
						break;
					case VirtualFileCommandIDs.Rebuild:
						// Rebuild differs from Build only in the third argument being true.
						Host.Build(BoundTarget, ZalmeZa.Building.VirtualProjectBuildType.Build, true, false, false);
						break;
					case VirtualFileCommandIDs.Clean:
						Host.Build(BoundTarget, ZalmeZa.Building.VirtualProjectBuildType.Clean, false, false, false);
						break;
					case VirtualFileCommandIDs.EditTarget:
						Host.Subsystem.EditTarget(_Item.Target);
						break;
					case VirtualFileCommandIDs.ReloadTarget:
						Host.Subsystem.ReloadTarget(_Item.Target);
						break;
					case VirtualFileCommandIDs.Deploy:
						Host.Deploy(false, _Item.Target);
						break;
					case VirtualFileCommandIDs.Enable:
						Host.Subsystem.SetTargetEnabled(BoundTarget, true, null);
						break;
					case VirtualFileCommandIDs.Disable:
						Host.Subsystem.SetTargetEnabled(BoundTarget, false, null);
						break;
				}
			}
			else if (command is DebugCommandIDs debugCmd)
			{
				switch (debugCmd)
				{
					case DebugCommandIDs.StartWithoutDebugging:
						// Starting without debugging differs from StartDebugging only in the third
						// argument being true.
						host.StartDebugging(host.DebugConfiguration, false, true, _Item, null);
						break;
					case DebugCommandIDs.StartDebugging:
						host.StartDebugging(host.DebugConfiguration, false, false, _Item, null);
						break;
					case DebugCommandIDs.Attach:
						Host.AttachToTarget(BoundTarget);
						break;
				}
			}

			base.ExecuteCommand(context, command);
		}

		/// <summary>
		/// Supplies extra properties only for the Advanced category and null for every other
		/// category.
		/// </summary>
		public SettingsProperty[] GetCommandItems(object category)
		{
			if (category is SettingsCategory settingsCategory && settingsCategory == SettingsCategory.Advanced)
				return Host.GetTargetSettingsProperties(_Item);
			return null;
		}
	}
}
