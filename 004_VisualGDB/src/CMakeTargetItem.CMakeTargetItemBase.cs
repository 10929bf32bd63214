/*
 * Represents one CMake target in the project tree. It wraps the CodeModel.Target from the CMake
 * reply and builds the target's child nodes, grouping source files by category and/or directory.
 * It also offers property pages and routes context, debug and navigation commands to the parent
 * buildsystem item. The constructor fixes location, type and icon, then SetTarget stores the model
 * and installs the handlers and children. The nested settings objects all read and write the
 * parent's TargetSettings, keyed by TargetName. Their EndCommit writes an entry back and saves
 * project settings only when something differs.
 */
using Dravidor;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Backend.AdvancedProjectHelpers.SourceFileCategories;
using MeldeTia.Tools;
using VisualGDB.Backend.AdvancedProjectHelpers.StructuredPropertyPages;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.CMakeClient.ProjectItems.SettingsObjects;
using static CMakeFileApi.Message.Reply;
using static ProjectItemIcons;

partial class CMakeTargetItem : CMakeTargetItemBase, IBuilddableProjectItem, IDebuggableProjectItem, IItemWithCppIntellisenseSettings
{
	#region Public members
	/// <summary>
	/// True only when the CMake type string equals TYPE_EXE. This gates SetAsStartupItem, both
	/// launch commands and the debug settings page.
	/// </summary>
	public bool IsExecutable => ItemType == TYPE_EXE;
	/// <summary>
	/// Aliases the base Backend field. The setter is private, so the model is replaced only through
	/// SetTarget.
	/// </summary>
	public CodeModel.Target TargetModel { get => Backend; private set => Backend = value; }

	/// <summary>
	/// Null-tolerant, unlike NameOf below, which dereferences the target directly and throws on
	/// null.
	/// </summary>
	public static string GetTargetName(CodeModel.Target target) => target?.name;

	/// <summary>
	/// Looked up again on each call. The IItemWithCppIntellisenseSettings members at the end of the
	/// class all go through it.
	/// </summary>
	public virtual CMakeProjectModel.TargetDefinition GetProjectTarget() => FromParent.BuildSystem.FindTargetDefinition(TargetModel);

	public static string NameOf(CodeModel.Target target) => target.name;

	/// <summary>
	/// The key under which this target's settings live in FromParent.TargetSettings, and the value
	/// written to TargetID on commit.
	/// </summary>
	public string TargetName => NameOf(TargetModel);
	#endregion

	#region Properties for property sheets
	public partial class BrowseObject
	{
		public BrowseObject(CMakeTargetItem item)
		{
			_Item = item;
		}

		public string Name => _Item.Name;

		/// <summary>
		/// These return null rather than throwing while TargetModel is not yet assigned.
		/// </summary>
		public string Type => _Item.TargetModel?.type;

		public string FullPath => _Item.TargetModel?.FullPath;

		public string SourceDirectory => _Item.TargetModel?.sourceDirectory;

		public string BuildDirectory => _Item.TargetModel?.buildDirectory;

		/// <summary>
		/// Only the first backtrace entry is used. "(unknown)" is shown when cross references, the
		/// backtrace or that entry's path are absent.
		/// </summary>
		public string DefiningListFile => _Item.TargetModel.crossReferences?.backtrace?.FirstOrDefault()?.path ?? "(unknown)";
	}

	public partial class TargetDebugSettingsObject : PropertyPageObject
	{
		public TargetDebugSettingsObject(CMakeTargetItem targetItem)
		{
			_Target = targetItem;
			// Takes the Debug section of the stored settings, or of the default when none is
			// stored. _InitialSettings keeps the starting value so EndCommit can tell whether
			// anything was edited.
			_Settings = _Target.FromParent.TargetSettings.GetOrDefault(targetItem.TargetName).Debug;
			_InitialSettings = _Settings;
		}

		public void BeginCommit()
		{
		}

		[PropertyDisplay("Debugged Application", "Contains the target path reported by CMake. This path will be substituted to " +
			"$(SelectedCMakeTarget) when this target is debugged.")]
		public string DebuggedApplication => _Target.Location.RemotePath;

		[PropertyDisplay("Command Line Arguments", "Specifies the arguments to the target. They will be substituted to " +
			"$(SelectedCMakeTargetArgs) when this target is debugged.")]
		public string DebugArguments { get => _Settings.Arguments; set => _Settings.Arguments = value; }

		[PropertyDisplay("Working Directory", "Specifies the working directory when launching the target. Will be subsitituted to " +
			"$(SelectedCMakeTargetLaunchDir) when this target is debugged. Empty value defaults to the directory where the target is located.")]
		public string WorkingDirectory { get => _Settings.WorkingDirectory; set => _Settings.WorkingDirectory = value; }

		public void EndCommit()
		{
			// Unchanged settings cause no write and no save.
			if (_Settings.Equals(_InitialSettings))
				return;

			// Re-reads the stored entry at commit time so only its Debug section is replaced and
			// other sections are kept. The entry is assigned back into the dictionary because
			// GetOrDefault may have returned a default that was never stored.
			var cmakeSettings = _Target.FromParent.TargetSettings.GetOrDefault(_Target.TargetName);
			cmakeSettings.Debug = _Settings;
			cmakeSettings.TargetID = _Target.TargetName;
			_Target.FromParent.TargetSettings[_Target.TargetName] = cmakeSettings;
			_Target.FromParent.SaveProjectSettings();
		}
	}

	public partial class TargetHeaderSettingsObject : PropertyPageObject
	{
		public TargetHeaderSettingsObject(CMakeTargetItem targetItem)
		{
			_Target = targetItem;
			var settings = _Target.FromParent.TargetSettings.GetOrDefault(targetItem.TargetName);
			_Settings = settings;
		}

		public void BeginCommit()
		{
		}

		[PropertyDisplay("Header File Search Mode", "Allows VisualGDB to automatically discover header files in specified directories.")]
		public CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode HeaderDiscoveryMode { get => _Settings.HeaderDiscoveryMode; set => _Settings.HeaderDiscoveryMode = value; }

		[PropertyDisplay("Header Directories", "Specifies header directories separated by ';' (absolute or relative to the target directory) " +
			"where VisualGDB will search for header files. Leave empty to use the target directory.")]
		public string HeaderDirectories { get => string.Join(";", _Settings.AlternateHeaderDirectories ?? new string[0]); 
			// Splitting drops empty entries, so "inc;;src;" is stored as ["inc", "src"]. A null
			// value stays null.
			set => _Settings.AlternateHeaderDirectories = value?.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries); }

		public void EndCommit()
		{
			var cmakeSettings = _Target.FromParent.TargetSettings.GetOrDefault(_Target.TargetName);
			cmakeSettings.TargetID = _Target.TargetName;
			// Compares against the currently stored entry, not a snapshot. A null list counts as
			// empty, so null versus empty is no change, while the same directories in a different
			// order are.
			if (cmakeSettings.HeaderDiscoveryMode != _Settings.HeaderDiscoveryMode || !(_Settings.AlternateHeaderDirectories ?? new string[0])
				.SequenceEqual(cmakeSettings.AlternateHeaderDirectories ?? new string[0]))
			{
				cmakeSettings.AlternateHeaderDirectories = _Settings.AlternateHeaderDirectories;
				cmakeSettings.HeaderDiscoveryMode = _Settings.HeaderDiscoveryMode;
				_Target.FromParent.TargetSettings[_Target.TargetName] = cmakeSettings;
				_Target.FromParent.SaveProjectSettings();
				// Called after saving because header discovery settings change what IntelliSense
				// sees for every target.
				_Target.FromParent.UpdateAllCppSettings();
			}
		}
	}

	public partial class TargetAdvancedSettingsObject : PropertyPageObject
	{
		public TargetAdvancedSettingsObject(CMakeTargetItem targetItem)
		{
			_Target = targetItem;
			var settings = _Target.FromParent.TargetSettings.GetOrDefault(targetItem.TargetName);
			_Settings = settings;
		}

		public void BeginCommit()
		{
		}

		[PropertyDisplay("Alternate Name for Building", "Specifies the name that will be passed " +
			"to Make/Ninja when building this target via context menu in Solution Explorer.")]
		public string HeaderDirectories { get => _Settings.AlternateNameForBuilding; set => _Settings.AlternateNameForBuilding = value; }

		public void EndCommit()
		{
			var cmakeSettings = _Target.FromParent.TargetSettings.GetOrDefault(_Target.TargetName);
			cmakeSettings.TargetID = _Target.TargetName;
			// Plain string inequality, so a change of letter case counts as a change.
			if (cmakeSettings.AlternateNameForBuilding != _Settings.AlternateNameForBuilding)
			{
				cmakeSettings.AlternateNameForBuilding = _Settings.AlternateNameForBuilding;
				_Target.FromParent.TargetSettings[_Target.TargetName] = cmakeSettings;
				_Target.FromParent.SaveProjectSettings();
				_Target.FromParent.UpdateAllCppSettings();
			}
		}
	}

	public partial class TargetDeploymentSettingsObject : PropertyPageObject
	{
		public TargetDeploymentSettingsObject(CMakeTargetItem targetItem)
		{
			_Target = targetItem;
			_Settings = _Target.FromParent.TargetSettings.GetOrDefault(targetItem.TargetName).Deployment;
			_InitialSettings = _Settings;
		}

		public void BeginCommit()
		{
		}

		[PropertyDisplay("Build Path", "Specifies the path to the target on the build machine.")]
		public string BuildPath => _Target.Location.RemotePath;

		[PropertyDisplay("Deployment Path", "Specifies the path where the target will be deployed.")]
		public string DeploymentPath
		{
			// When no path is stored, the default pattern is displayed. It is written into the
			// settings only if the setter is actually called.
			get => _Settings.Path ?? "$(DeployDir)/%(FileName)";
			set => _Settings.Path = value;
		}

		[PropertyDisplay("Deployment Mode", "Specifies how the target will be deployed.")]
		public RemoteDebugSubsystemSettings.DeploymentCondition DeploymentMode
		{
			get => _Settings.Mode;
			set => _Settings.Mode = value;
		}

		[PropertyDisplay("Deploy If Not Referenced", "If this setting is enabled, the target will be deployed even if it's not referenced by the target that is being debugged.")]
		public bool DeployIfNotSpecificallyReferenced
		{
			get => _Settings.DeployIfNotSpecificallyReferenced;
			set => _Settings.DeployIfNotSpecificallyReferenced = value;
		}

		[PropertyDisplay("Deploy Versioned Binaries", "If this setting is enabled, the versioned copy of the library " +
			"(libNAME.so.version) will be deployed as well.")]
		public bool DeployVersionedBinaries
		{
			// Stored as the inverse flag, so false in the settings means versioned binaries are
			// deployed.
			get => !_Settings.DoNotDeployVersionedBinaries;
			set => _Settings.DoNotDeployVersionedBinaries = !value;
		}

		public void EndCommit()
		{
			if (_Settings.Equals(_InitialSettings))
				return;

			var cmakeSettings = _Target.FromParent.TargetSettings.GetOrDefault(_Target.TargetName);
			cmakeSettings.Deployment = _Settings;
			cmakeSettings.TargetID = _Target.TargetName;
			_Target.FromParent.TargetSettings[_Target.TargetName] = cmakeSettings;
			_Target.FromParent.SaveProjectSettings();
		}
	}

	protected partial class TargetCommandHandler : BuildsystemCommandHandler<CMakeBuildsystemItem, CodeModel.Target>
	{
		/// <summary>
		/// The base gets the parent item and the target model. Properties is the default command.
		/// </summary>
		public TargetCommandHandler(CMakeTargetItem item) : base(item.FromParent, item.TargetModel, null)
		{
			_Item = item;
			DefaultCommand = ContextCommand.Properties;
		}

		/// <summary>
		/// Returns a value for the commands handled here, for example OpenSourceDirectory only
		/// while a host is active. Everything else falls through to the base.
		/// </summary>
		public override bool? QueryStatus(object command)
		{
			if (command is ContextCommand contextCommand)
			{
				switch (contextCommand)
				{
					case ContextCommand.SetAsStartupItem:
						return _Item.IsExecutable;
					case ContextCommand.AddExistingItem:
					case ContextCommand.AddNewItem:
						return true;
					case ContextCommand.OpenSourceDirectory:
						return Owner.ActiveHost != null;
					case ContextCommand.Build:
					case ContextCommand.BuildOnlyThisTarget:
					case ContextCommand.Clean:
					case ContextCommand.RemoveTarget:
						return true;
				}
			}
			else if (command is DebugCommand debugCommand)
			{
				if (debugCommand == DebugCommand.StartDebugging || debugCommand == DebugCommand.StartWithoutDebugging)
					return _Item.IsExecutable;
			}
			else if (command is NavigationCommand navigationCommand)
			{
				if (navigationCommand == NavigationCommand.GoToDefinition)
					return true;
			}

			return base.QueryStatus(command);
		}

		/// <summary>
		/// Every command, handled here or not, is also passed to base.ExecuteCommand at the end.
		/// </summary>
		public override void ExecuteCommand(ICommandSource context, object command)
		{
			var parent = Owner;
			if (command is ContextCommand contextCommand)
			{
				switch (contextCommand)
				{
					case ContextCommand.SetAsStartupItem:
						parent.SetStartupTarget(_Item);
						break;
					case ContextCommand.AddNewItem:
						Owner.BuildSystem.AddNewSourceFile(TargetObject);
						break;
					case ContextCommand.AddExistingItem:
						Owner.BuildSystem.AddExistingSourceFiles(TargetObject);
						break;
					case ContextCommand.OpenSourceDirectory:
						GlobalServices.Instance.GUI.OpenDirectory(Owner.HostConnection, new HostPaths.DirectoryReference(TargetObject.sourceDirectory));
						break;
					case ContextCommand.Build:
						// The third argument separates Build (false) from BuildOnlyThisTarget
						// (true). Clean uses the same call with BuildAction.Clean.
						Owner.BuildTarget(TargetObject, BuildAction.Build, false, false);
						break;
					case ContextCommand.BuildOnlyThisTarget:
						Owner.BuildTarget(TargetObject, BuildAction.Build, true, false);
						break;
					case ContextCommand.Clean:
						Owner.BuildTarget(TargetObject, BuildAction.Clean, false, false);
						break;
					case ContextCommand.RemoveTarget:
						Owner.BuildSystem.RemoveTarget(_Item.TargetModel);
						break;
				}
			}
			else if (command is DebugCommand debugCommand)
			{
				// The third LaunchTarget argument is true only for StartWithoutDebugging. Both use
				// the parent's current configuration.
				if (debugCommand == DebugCommand.StartDebugging)
					parent.LaunchTarget(parent.CurrentConfiguration, false, false, _Item);
				else if (debugCommand == DebugCommand.StartWithoutDebugging)
					parent.LaunchTarget(parent.CurrentConfiguration, false, true, _Item);
			}
			else if (command is NavigationCommand navigationCommand)
			{
				if (navigationCommand == NavigationCommand.GoToDefinition)
				{
					// ThrowMissingCrossReferences is called before the backtrace is read.
					if (TargetObject.crossReferences == null)
						CMakeBuildsystemItem.ThrowMissingCrossReferences();
					_Item.OpenBacktraceReport(TargetObject.crossReferences.backtrace);
				}
			}

			base.ExecuteCommand(context, command);
		}
	}

	/// <summary>
	/// Called on each successful SetTarget. Derived classes can override it to supply another
	/// handler.
	/// </summary>
	protected virtual TargetCommandHandler CreateCommandHandler() => new TargetCommandHandler(this);
	#endregion

	#region Standard BuildsystemItem<Target> Implementations
	/// <summary>
	/// With forLazyHotInitialization set, SetTarget is skipped, so TargetModel, the handlers and
	/// the children stay unset until SetTarget is called later.
	/// </summary>
	public CMakeTargetItem(CMakeBuildsystemItem parent, CodeModel.Target target, bool forLazyHotInitialization = false) : base(parent, true)
	{
		Location = parent.LocatePath(target.FullPath);

		// A null remote path is normalised to LocatedPath.Empty so later Matches and RemotePath
		// reads work on a defined value.
		if (Location.RemotePath == null)
			Location = LocatedPath.Empty;

		ItemType = target.type;

		FileTypes = SourceFileTypes.Application;
		// A null type is switched on as "". Any type other than the three constants gets the gear
		// icon.
		switch (ItemType ?? "")
		{
			case TYPE_EXE:
				ItemImageIndex = ImageIndex.File_Application;
				break;
			case TYPE_SHARED_LIB:
				ItemImageIndex = ImageIndex.File_SharedLibrary;
				break;
			case TYPE_STATIC_LIB:
				ItemImageIndex = ImageIndex.File_StaticLibrary;
				break;
			default:
				ItemImageIndex = ImageIndex.File_Gear;
				break;
		}

		if (!forLazyHotInitialization)
			SetTarget(target);
	}

	/// <summary>
	/// Returns null when there is no prototype or source list, or when the prototype has no
	/// subfolders and dict kept all its entries. Otherwise it returns the folder children followed
	/// by whatever entries remain in dict. Keys are original paths compared with PathComparer.
	/// </summary>
	private IEnumerable<SourceTreeItem> CreateTargetSubfolders(IEnumerable<SourceFileInfo> sources, VirtualSourceFolder subfoldersPrototype, string categoryIconIndexPathPrefix)
	{
		if (subfoldersPrototype == null || sources == null)
			return null;

		var dict = sources.ToOverridingDictionary(GetOriginalPath, VirtualSourceFolder.PathComparer.Instance);
		int initialCount = dict.Count;
		var folders = subfoldersPrototype.CreateBackendObjectRecursively<CMakeBuildsystemItem, ImageIndex, CodeModel.Target>(FromParent, TargetModel, dict, categoryIconIndexPathPrefix);
		if (subfoldersPrototype.Subfolders.Count == 0 && dict.Count == initialCount)
			return null;

		return folders.Children.Concat(dict.Values.Cast<SourceTreeItem>());
	}

	/// <summary>
	/// Returns false for anything that is not a CodeModel.Target.
	/// </summary>
	public override bool SetTarget(object newObject)
	{
		var target = newObject as CodeModel.Target;
		if (target == null)
			return false;

		// The model is stored before the check below. A target whose path or type no longer
		// matches still replaces TargetModel, but returns false without rebuilding handlers or
		// children.
		this.TargetModel = target;

		if (!Location.Matches(target.FullPath) || target.type != ItemType)
			return false;

		var handler = CreateCommandHandler();
		ContextMenuHandler = handler;
		CommandHandler = handler;
		SetChildren(BuildChildren());
		return true;
	}

	/// <summary>
	/// Collects source files from the file groups, added overrides and discovered headers. It
	/// buckets them into one container per category filter, shapes the result according to the
	/// grouping settings, then appends resource directories and puts pseudo items in front.
	/// </summary>
	public IEnumerable<SourceTreeItem> BuildChildren()
	{
		SourceFileInfo[] sourceFileInfos = new SourceFileInfo[0];
		var exeBackend = TargetModel;
		var resolver = new SourcePathResolver(exeBackend.sourceDirectory, FromParent.SourcePathMapping);

		if (exeBackend.fileGroups != null)
		{
			// File groups with null sources are skipped. Each path is resolved against the
			// target's source directory through the parent's path mapping.
			sourceFileInfos = exeBackend.fileGroups.Where(fg => fg.sources != null)
				.SelectMany(fg => fg.sources.Select(path => new SourceFileInfo(resolver.Locate(path), this))).ToArray();
		}

		var overrides = FromParent.BuildSystem.GetSourceOverrides(exeBackend);
		// Sources added through the build system's overrides are appended after the CMake-reported
		// files.
		if ((overrides?.AddedSources?.Count ?? 0) > 0)
		{
			sourceFileInfos = sourceFileInfos.Concat(overrides.AddedSources.Select(path => new SourceFileInfo(resolver.Locate(path), this))).ToArray();
		}

		if (exeBackend.DiscoveredHeaders != null)
		{
			// Discovered headers whose decomposed relative path is already listed are skipped, so
			// a header also named in a file group appears once.
			var knownPaths = sourceFileInfos.Select(info => info.DecomposedRelativePath).ToHashSet(null);
			sourceFileInfos = sourceFileInfos.Concat(exeBackend.DiscoveredHeaders.Where(header => !knownPaths.Contains(header))
				.Select(header => new SourceFileInfo(header.Locate(resolver), this))).ToArray();
		}

		var filterDict = new Dictionary<string, CategoryContainer>();
		// Used for any file whose extension the category service does not classify.
		var defaultCategory = SourceFileCategory.MakeFallbackCategory(15);
		// Without a folder prototype, rootPrototype is null, and CreateTargetSubfolders then
		// returns null so directory grouping is used.
		if (!FromParent.TryGetTargetFolders(exeBackend, out VirtualSourceFolder rootPrototype, false))
			rootPrototype = null;

		foreach (var sourceFile in sourceFileInfos)
		{
			var cat = FromParent.Services.FileCategories.ClassifyByFileExtension(PathTools.GetExtension(sourceFile.FilePath)) ?? defaultCategory;
			// One container per filter name, created when the first file of that category is seen.
			if (!filterDict.TryGetValue(cat.FilterName, out var container))
				container = filterDict[cat.FilterName] = new CategoryContainer(cat, exeBackend);
			sourceFile.ImageIndex = cat.AssignedIconIndex;
			container.Sources.Add(sourceFile);
		}

		var folderMapper = FromParent.FileCategoryMapper;

		IEnumerable<SourceTreeItem> rs;
		// Three layouts. By type and path: each container is refilled with folders. By type only:
		// each container keeps its flat list. Without type grouping: all files go into one folder
		// or directory tree.
		if (FromParent.Settings.GroupSourcesByTypes)
		{
			if (FromParent.Settings.GroupSourcesByPaths)
			{
				foreach (var kv in filterDict.Values)
				{
					IEnumerable<SourceTreeItem> folderContents;
					if ((folderContents = CreateTargetSubfolders(kv.Sources.OfType<SourceFileInfo>(), rootPrototype, kv.IconIndexPathPrefix)) != null)
					{
						// Container entries that are not SourceFileInfo are appended after the
						// folder contents, so they are not lost.
						folderContents = folderContents.Concat(kv.Sources.Where(s => !(s is SourceFileInfo)));
						kv.Sources = folderContents.ToList();
					}
					else
						kv.Sources = GroupSourcesByDirectories(FromParent.Settings.GroupSourcesByPaths, new SourcePathResolver(exeBackend.sourceDirectory, PathMapping.Identity), kv.Sources, TargetModel, folderMapper, null).ToList();
				}
			}

			// Containers are ordered by SortIndex, not by the order their first file appeared.
			rs = filterDict.Values.OrderBy(d => d.SortIndex).Cast<SourceTreeItem>();
		}
		else
		{
			IEnumerable<SourceTreeItem> src;
			if ((src = CreateTargetSubfolders(sourceFileInfos, rootPrototype, null)) != null)
				rs = src;
			else
				rs = GroupSourcesByDirectories(FromParent.Settings.GroupSourcesByPaths, new SourcePathResolver(exeBackend.sourceDirectory, PathMapping.Identity), sourceFileInfos, TargetModel, folderMapper, null);
		}

		// Resource directories, when present, come after all source nodes.
		if (exeBackend.ResourceDirectories != null && exeBackend.ResourceDirectories.Length > 0)
			rs = rs.Concat(exeBackend.ResourceDirectories.Cast<SourceTreeItem>());

		PrependPseudoItems(ref rs);

		return rs;
	}

	/// <summary>
	/// Pseudo items always precede the other children. Derived classes may change this.
	/// </summary>
	protected virtual void PrependPseudoItems(ref IEnumerable<SourceTreeItem> rs)
	{
		rs = TargetModel.PseudoItems.Concat(rs);
	}

	/// <summary>
	/// Pages are added in a fixed order. Debug settings appear only for executables and deployment
	/// only when the parent offers it. Pages from AddPropertyPages come after the advanced page.
	/// </summary>
	public override ItemBrowseObject CreatePropertyPages()
	{
		var browseObject = new BrowseObject(this);
		var sheet = new PropertySheetBrowseObject(browseObject, Name, "CMake Target Properties");

		var pages = new List<PropertyPageDescriptor>();

		if (IsExecutable)
			pages.Add(new PropertyPageDescriptor { Object = new TargetDebugSettingsObject(this), Page = FromParent.Services.Pages.DebugSettings });

		pages.Add(new PropertyPageDescriptor { Object = new TargetHeaderSettingsObject(this), Page = FromParent.Services.Pages.TargetHeaderSettings });

		if (FromParent.IsCMakeGccDeployItemAvailable)
			pages.Add(new PropertyPageDescriptor { Object = new TargetDeploymentSettingsObject(this), Page = FromParent.Services.Pages.TargetDeploymentSettings });

		pages.Add(new PropertyPageDescriptor { Object = new CppGeneral(this), Page = FromParent.Services.Pages.CppGeneral });
		pages.Add(new PropertyPageDescriptor { Object = new CppPreprocessor(this), Page = FromParent.Services.Pages.CppPreprocessor });
		pages.Add(new PropertyPageDescriptor { Object = new CppAdvanced(this), Page = FromParent.Services.Pages.CppAdvanced });
		pages.Add(new PropertyPageDescriptor { Object = new TargetSettingsObject.LinkerGeneral(this), Page = FromParent.Services.Pages.CppLinker });
		pages.Add(new PropertyPageDescriptor { Object = new TargetSettingsObject.ExportedPublic(this), Page = FromParent.Services.Pages.ExportedPublic });
		pages.Add(new PropertyPageDescriptor { Object = new TargetSettingsObject.ExportedInterface(this), Page = FromParent.Services.Pages.ExportedInterface });
		pages.Add(new PropertyPageDescriptor { Object = new TargetAdvancedSettingsObject(this), Page = FromParent.Services.Pages.TargetAdvancedSettings });

		AddPropertyPages(pages);
		sheet.Pages = pages.ToArray();
		return sheet;
	}

	protected virtual void AddPropertyPages(List<PropertyPageDescriptor> pages)
	{
	}

	public override string ToString() => TargetModel?.name ?? "(unknown target)";

	/// <summary>
	/// Throws when the backtrace is null, empty or has no path in its first entry. Otherwise it
	/// opens the local form of that path at its line number.
	/// </summary>
	private void OpenBacktraceReport(CodeModel.BacktraceEntry[] backtrace)
	{
		if (backtrace == null)
			throw new Exception("Backtrace not known");

		if (backtrace.Length == 0)
			throw new Exception("Backtrace empty");

		var first = backtrace.First();

		if (string.IsNullOrEmpty(first.path))
			throw new Exception("Backtrace contains no path");

		GlobalServices.Instance.GUI.NavigateToFileLine(FromParent.LocatePath(first.path).LocalPath, first.lineNumber);
	}
	public void SetExpanded(bool v)
	{
		IsExpanded = v;
	}
	/// <summary>
	/// Both members test the same thing: whether the first backtrace entry has a path.
	/// </summary>
	public virtual DefinitionState ReferenceState => TargetModel?.crossReferences?.backtrace?.FirstOrDefault()?.path == null ? DefinitionState.Unavailable : DefinitionState.Available;
	public virtual bool HasBacktrace => TargetModel?.crossReferences?.backtrace?.FirstOrDefault()?.path != null;

	/// <summary>
	/// Comes from the build system's alternate build name, not from TargetName.
	/// </summary>
	public string DisplayName => FromParent.BuildSystem.GetAlternateNameForBuilding(TargetModel);

	public virtual void SetBuildEnabled(bool enabled)
	{
		FromParent.BuildSystem.EnableTargetBuild(TargetModel, enabled);
	}

	public virtual void SetAlternateName(string name)
	{
		FromParent.BuildSystem.SetAlternateNameForBuilding(TargetModel, name);
	}

	public void OnNameChanged(string newName)
	{
	}

	public ItemSelectionState GetAggregateState(IEnumerable<IDebuggableProjectItem> items)
	{
		// Mixed as soon as any item is not a CMakeTargetItem. An empty sequence is Uniform.
		if (items.FirstOrDefault(item => !(item is CMakeTargetItem)) != null)
			return ItemSelectionState.Mixed;
		return ItemSelectionState.Uniform;
	}

	#endregion

	/// <summary>
	/// Each member resolves GetProjectTarget again. A target the build system cannot find is not
	/// handled here.
	/// </summary>
	void IItemWithCppIntellisenseSettings.SaveChanges() => GetProjectTarget().Save();

	CMakeListsFile IItemWithCppIntellisenseSettings.GetDefiningFile() => GetProjectTarget().DefiningFile;

	/// <summary>
	/// Only the PRIVATE arguments of target_include_directories are used; the macros below likewise
	/// read only the PRIVATE arguments of target_compile_definitions.
	/// </summary>
	CMakeCommandArguments IItemWithCppIntellisenseSettings.GetIncludeDirectories() => GetProjectTarget().FindCommandArguments("target_include_directories", "PRIVATE");

	CMakeCommandArguments IItemWithCppIntellisenseSettings.GetPreprocessorMacros() => GetProjectTarget().FindCommandArguments("target_compile_definitions", "PRIVATE");

	/// <summary>
	/// A null original path becomes "" so it can serve as a dictionary key in
	/// CreateTargetSubfolders.
	/// </summary>
	private string GetOriginalPath(SourceFileInfo file) => FromParent.GetOriginalPath(file) ?? "";
}
