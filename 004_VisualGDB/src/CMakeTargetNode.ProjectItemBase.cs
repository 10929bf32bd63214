/*
 * Represents one CMake target as a node in a project tree. The constructor picks an icon from the
 * target type and normally calls Refresh, which installs a TargetCommandHandler and rebuilds
 * children through GetChildren. GetChildren gathers source items from the model, the edit state
 * and p1, and sorts them into category groups. It then arranges them by virtual folders or by
 * paths, depending on the project item settings. GetBrowseObject builds nested settings objects
 * that read the per-target entry in s1.j5 keyed by DisplayName. They write it back only in
 * EndCommit, which runs when the scope from CreateCommitScope is disposed and something changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.ProjectEngine;
using GalleRio.IntelliSense;
using VisualGDB.Backend.Subsystems.Build.CMake;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems.Debugging;

internal partial class CMakeTargetNode : ProjectItemBase, jn1, ISelectable, ISelectedDescriptor<ProjectModel2.ProjectTarget>
{
	string _TargetType;

	/// <summary>
	/// True only when the type string captured in the constructor equals ExecutableTargetType;
	/// Refresh never changes _TargetType, because it rejects a model whose type differs.
	/// </summary>
	public bool IsApplication => _TargetType == ExecutableTargetType;

	public ProjectModel2.ProjectTarget Model { get; private set; }

	/// <summary>
	/// Accepts a null target and returns null; GetTargetNameOrEmpty below instead accepts a null p
	/// and returns an empty string.
	/// </summary>
	public static string GetTargetName(ProjectModel2.ProjectTarget target) => target?.p.name;
	public static string GetTargetNameOrEmpty(ProjectModel2.ProjectTarget target) => target.p?.name ?? "";

	/// <summary>
	/// Used as the key into s1.j5 by every nested settings object, so renaming a target changes
	/// which settings entry they read and write.
	/// </summary>
	public string DisplayName => GetTargetNameOrEmpty(this.Model);

	public CMakeTargetNode(CMakeProject project, ProjectModel2.ProjectTarget target, bool skipRefresh = false) : base(project, true)
	{
		// Falls back to BrowseSettings.h when the target path does not resolve (c is null), so n1 is
		// never left without a value.
		this.n1 = project.p2(target.f_2);
		if (this.n1.c == null)
			this.n1 = BrowseSettings.h;
		// A null type is switched on as "", which falls to the default case and gives the gear
		// icon.
		_TargetType = target.p.type;
		base.z = ItemStates.f;
		switch (_TargetType ?? "")
		{
			case ExecutableTargetType:
				base.a_2 = IconCatalog.ImageIndex.File_Application; break;
			case SharedLibraryTargetType:
				base.a_2 = IconCatalog.ImageIndex.File_SharedLibrary; break;
			case StaticLibraryTargetType:
				base.a_2 = IconCatalog.ImageIndex.File_StaticLibrary; break;
			default:
				base.a_2 = IconCatalog.ImageIndex.File_Gear; break;
		}
		// A non-null l marks a debug-only target (GetBrowseObject gives such targets only debug
		// properties), and its icon overrides the type-based one.
		if (target.l != null)
			base.a_2 = IconCatalog.ImageIndex.DebugOnlyTarget;
		// With skipRefresh the node has no Model, handler or children until the caller invokes
		// Refresh itself.
		if (!skipRefresh)
			this.Refresh(target);
	}

	/// <summary>
	/// Returns null when there is no folder or no sources, or when the folder has no subfolders and
	/// placed none of the sources; callers then fall back to d1 path grouping.
	/// </summary>
	IEnumerable<IRequestTarget> GroupByVirtualFolders(IEnumerable<x1> sources, VirtualSourceFolder folder, string filterName)
	{
		if (folder == null || sources == null)
			return null;
		// Sources are keyed by GetSourceKey under the folder path comparer, so the lookup matches
		// sources to folder entries by display name.
		var dict = sources.ToOverridingDictionary(this.GetSourceKey, VirtualSourceFolder.PathComparer.Instance);
		int initialCount = dict.Count;
		var backendObject = folder.CreateBackendObjectRecursively(this.s1, this.Model, dict, filterName);
		// Comparing the count tells whether CreateBackendObjectRecursively took any entries out of
		// dict.
		if (folder.Subfolders.Count == 0 && dict.Count == initialCount)
			return null;

		// Entries still left in dict were not placed in any folder and are listed after the
		// folder's children.
		return backendObject.Children.Concat(dict.Values.Cast<IRequestTarget>());
	}

	protected virtual TargetCommandHandler CreateCommandHandler() => new TargetCommandHandler(this);

	/// <summary>
	/// Returns false without rebuilding when the model is not a ProjectTarget, when n1 no longer
	/// matches the target path f_2, when the type changed, or when v is already set.
	/// </summary>
	public override bool Refresh(object model)
	{
		var target = model as ProjectModel2.ProjectTarget;
		if (target == null)
			return false;

		// Model is assigned before the checks below, so even a refresh that returns false replaces
		// the model seen by the other members.
		this.Model = target;
		var uri = this.n1;
		if (!uri.n(target.f_2) || target.p.type != _TargetType || v)
			return false;

		// The same handler instance is stored in both e_2 and k1.
		var handler = this.CreateCommandHandler();
		base.e_2 = handler;
		this.k1 = handler;

		// f2 receives the target name only when ambiguous target detection is enabled; otherwise
		// it is cleared.
		if (!string.IsNullOrEmpty(target.p?.name) && CommandRunner.a2.h_2.CMake.DetectAmbiguousTargets)
			this.f2 = target.p.name;
		else
			this.f2 = null;

		// Children are rebuilt before the load error check, so a failed target still shows
		// whatever sources its model holds.
		this.c(this.GetChildren());

		var loadError = target.p?.LoadError;
		// A load error replaces f2 with the error message and sets the error icon. Setting v makes
		// every later Refresh return false at the check above.
		if (loadError != null)
		{
			f2 = loadError.Message;
			a_2 = IconCatalog.ImageIndex.Error;
			v = true;
		}

		return true;
	}

	/// <summary>
	/// Builds the child list in four stages: gather sources, sort them into category groups, lay
	/// them out according to the GroupSourcesByTypes and GroupSourcesByPaths settings, then add i1
	/// and f1 items.
	/// </summary>
	public IEnumerable<IRequestTarget> GetChildren()
	{
		var target = this.Model;
		// Paths are resolved against h1, the directory that BrowseObject shows as SourceDirectory.
		var baseDir = new MakefileItem(target.h1, this.s1.c4);
		var sources = target.c.ArraySelect(d => new x1(d.l(baseDir), this));
		var editState = s1.m1.GetEditState(target);
		// Patterns from the edit state are resolved against the same base directory and appended
		// as further source items.
		if (editState?.c?.Count > 0)
		{
			sources = sources.Concat(
				editState.c.Select(pattern => new x1(baseDir.f(pattern), this))).ToArray();
		}

		// Entries in p1 are added only when their value is not already the a_2 of a collected
		// source, so an item listed in both places appears once.
		if (target.p1 != null)
		{
			var objects = sources.Select(x => x.a_2).ToHashSet(null);
			sources = sources.Concat(
				target.p1.Where(x => !objects.Contains(x)).Select(x => new x1(x.l(baseDir), this))).ToArray();
		}

		// One group per category FilterName; sources whose categories share a filter name land in
		// the same group.
		var remainingList = new Dictionary<string, t>();

		// Sources for which the category lookup returns null go into this fallback category.
		var fallbackMask = SourceFileCategories.SourceFileCategory.MakeFallbackCategory(15);

		if (!s1.TryGetVirtualFolder(target, out VirtualSourceFolder folder, false))
			folder = null;

		foreach (var source in sources)
		{
			var cat = ((h2)s1.x2).c.e(PathHelper.e(source.i));
			var category = cat == null ? fallbackMask : cat;
			if (!remainingList.TryGetValue(category.FilterName, out t group))
			{
				group = remainingList[category.FilterName] = new t(category, target);
			}
			// Each source takes its icon from its category, including the fallback one.
			source.e = category.AssignedIconIndex;
			group.d.Add(source);
		}

		IEnumerable<IRequestTarget> children;
		var pathGrouping = this.s1.y2;
		if (this.s1.ProjectItemSettings.GroupSourcesByTypes)
		{
			// With both settings on, each category group is arranged by virtual folders when that
			// succeeds, otherwise by d1 path grouping.
			if (this.s1.ProjectItemSettings.GroupSourcesByPaths)
			{
				foreach (var group in remainingList.Values)
				{
					// Only x1 items go through folder grouping; any other items in the group are
					// appended after the grouped ones.
					var grouped = GroupByVirtualFolders(group.d.OfType<x1>(), folder, group.b)?.Concat(group.d.Where(x => !(x is x1)));
					if (grouped != null)
						group.d = grouped.ToList();
					else
						group.d = d1(this.s1.ProjectItemSettings.GroupSourcesByPaths, new MakefileItem(target.h1, jo1.c), group.d, this.Model, pathGrouping, null).ToList();
				}
			}
			// With type grouping on, the groups are ordered by their a value.
			children = remainingList.Values.OrderBy(x => x.a).Cast<IRequestTarget>();
		}
		else
		{
			// Without type grouping, all sources are arranged together, again trying virtual
			// folders first and d1 second.
			children = GroupByVirtualFolders(sources, folder, null);
			if (children == null)
				children = d1(this.s1.ProjectItemSettings.GroupSourcesByPaths, new MakefileItem(target.h1, jo1.c), sources, this.Model, pathGrouping, null);
		}

		if (target.i1 != null && target.i1.Length > 0)
			children = children.Concat(target.i1.Cast<IRequestTarget>());

		// Runs last so that f1 items come before every other child; subclasses may override
		// PrependSourceFiles to change this.
		this.PrependSourceFiles(ref children);

		return children;
	}

	protected virtual void PrependSourceFiles(ref IEnumerable<IRequestTarget> items)
	{
		items = this.Model.f1.Concat(items);
	}

	protected virtual void AddExtraBrowseObjects(List<PropertyItem> items)
	{

	}

	public TargetDebugSettingsObject DebugSettings { get; private set; }

	/// <summary>
	/// Debug-only targets (l non-null) get only their debug settings. Other targets get debug
	/// settings when they are applications, then header settings, then deployment settings for
	/// remote builds only, then the entries from s1.m1.b, then advanced settings, and last whatever
	/// AddExtraBrowseObjects adds.
	/// </summary>
	public override BrowseObjectProvider GetBrowseObject()
	{
		if (Model?.l != null)
		{
			// DebugSettings is assigned as a side effect, so it always refers to the object from
			// the latest GetBrowseObject call.
			var item = new PropertyContainer(new DebugOnlyBrowseObject(this), base.o, "Debug-only Target Properties")
			{
				c_2 = new PropertyItem[] { new PropertyItem { a = DebugSettings = new TargetDebugSettingsObject(this), b = s1.x2.b.a } }
			};
			return item;
		}
		else
		{
			var extraInfo = s1.m1.b(this, null, out var locationInfo);
			var item = new PropertyContainer(new BrowseObject(this, locationInfo), base.o, "CMake Target Properties");

			var mr = new List<PropertyItem>();
			if (this.IsApplication)
				mr.Add(new PropertyItem { a = DebugSettings = new TargetDebugSettingsObject(this), b = s1.x2.b.a });

			mr.Add(new PropertyItem { a = new TargetHeaderSettingsObject(this), b = s1.x2.b.f });
			if (s1.IsRemoteBuild)
				mr.Add(new PropertyItem { a = new TargetDeploymentSettingsObject(this), b = s1.x2.b.b });
			mr.AddRange(extraInfo);
			mr.Add(new PropertyItem { a = new TargetAdvancedSettingsObject(this), b = s1.x2.b.e });

			this.AddExtraBrowseObjects(mr);
			item.c_2 = mr.ToArray();
			return item;
		}
	}

	public override string ToString()
	{
		return Model?.p?.name ?? "(unknown target)";
	}

	/// <summary>
	/// Throws when the declaration has no file path. A failure while showing the backtrace is only
	/// logged, so the editor still navigates to the declaration.
	/// </summary>
	void ShowTargetDeclaration(TargetInfo info)
	{
		var loc = info.b.a;
		if (loc.c.IsNullOrEmpty())
			throw new Exception("CMake did not report the target location");

		try
		{
			// Backtrace entries that CreateSymbolNode cannot convert become null and are dropped
			// by WhereNotNullArray.
			CommandRunner.a2.d_2.f_2(info.d?.Select(this.CreateSymbolNode).WhereNotNullArray(), true);
		}
		catch (Exception ex)
		{
			LoggingHub.w1.g(ex, "failed to display target backtrace");
		}

		// The reported line is lowered by one before navigation; for example, 12 becomes 11.
		var line = loc.d - 1;
		CommandRunner.a2.d_2.h1_2(this.s1.p2(loc.c).i, line, -1, bk1.a);
	}

	public void SetFlag(bool value) => i2 = value;

	public virtual vx ItemKind
	{
		get
		{
			// vx.b only when the target is not debug-only and its first d1 entry has no c; every
			// other case gives vx.e.
			if (Model?.l == null && Model?.d1?.FirstOrDefault().c == null)
				return vx.b;

			return vx.e;
		}
	}

	public virtual bool HasOutputFile => Model?.d1?.FirstOrDefault().c != null;

	public virtual string Identifier => s1.m1.GetTargetName(Model);

	ProjectModel2.ProjectTarget ISelectedDescriptor<ProjectModel2.ProjectTarget>.a
	{
		get
		{
			return Model;
		}
	}

	/// <summary>
	/// A debug-only target is removed by filtering it out of DebugOnlyTargets by Path, after which
	/// o2 and l1_4 are called; other targets are handed to s1.m1.RemoveTarget.
	/// </summary>
	public virtual void SetIncluded(bool included)
	{
		if (Model?.l != null)
		{
			var modeSettings = s1.ProjectModeSettings;
			modeSettings.DebugOnlyTargets = s1.ProjectModeSettings.DebugOnlyTargets?.Where(t => t.Path != Model.l.Path).ToArray();
			this.s1.o2();
			this.s1.l1_4();
		}
		else
			s1.m1.RemoveTarget(Model, true);
	}

	public virtual void SetLabel(string label)
	{
		this.s1.m1.RenameTarget(this.Model, label);
	}

	public void NotifyChanged(string text)
	{
	}

	/// <summary>
	/// Returns SupportStatus.a as soon as any selected item is not a CMakeTargetNode; an empty
	/// selection or an all-target selection gives SupportStatus.b.
	/// </summary>
	public SupportStatus ValidateSelection(IEnumerable<ISelectable> selection)
	{
		if (selection.FirstOrDefault(x => !(x is CMakeTargetNode)) != null)
			return SupportStatus.a;
		return SupportStatus.b;
	}


	/// <summary>
	/// A null display name becomes "" so the dictionary in GroupByVirtualFolders never receives a
	/// null key.
	/// </summary>
	string GetSourceKey(x1 item) => this.s1.GetItemDisplayName(item) ?? "";

	/// <summary>
	/// Any exception becomes null, so one bad location does not stop the rest of the backtrace from
	/// being shown.
	/// </summary>
	ISymbolFindResultsNode CreateSymbolNode(op2 location)
	{
		try
		{
			return this.s1.CreateSymbolFindResult(location);
		}
		catch
		{
			return null;
		}
	}

	public class BrowseObject
	{
		readonly CMakeTargetNode _Item;
		readonly BuildResolver.TargetState _LocationInfo;

		public BrowseObject(CMakeTargetNode item, BuildResolver.TargetState locationInfo)
		{
			_Item = item;
			_LocationInfo = locationInfo;
		}

		public string Name => ((ProjectNodeBase<CMakeProject, IconCatalog.ImageIndex, ProjectModel2.ProjectTarget>)_Item).o;
		public string Type => _Item.Model?.p.type;
		public string FullPath => _Item.Model?.f_2;
		public string SourceDirectory => _Item.Model?.h1;
		public string BuildDirectory => _Item.Model?.i;
		/// <summary>
		/// Shows "(unknown)" when s1.m1.b returned no location info.
		/// </summary>
		public string DeclarationLocation => _LocationInfo?.e.ToString() ?? "(unknown)";
		public string MatchingLayoutRuleName => _LocationInfo?.c?.h.o;
	}

	public class DebugOnlyBrowseObject
	{
		readonly CMakeTargetNode _Item;

		public DebugOnlyBrowseObject(CMakeTargetNode targetItem)
		{
			_Item = targetItem;
		}

		public string Path => _Item?.Model?.l?.Path ?? "???";
	}

	public partial class TargetDebugSettingsObject : CommitScopedSettingsObject
	{
		readonly CMakeTargetNode _Target;

		/// <summary>
		/// Loads the Debug part of the settings entry for this target's DisplayName and keeps it in
		/// _InitialSettings so that EndCommit can detect edits.
		/// </summary>
		public TargetDebugSettingsObject(CMakeTargetNode targetItem)
		{
			_Target = targetItem;
			_Settings = _Target.s1.j5.GetOrDefault(targetItem.DisplayName).Debug;
			_InitialSettings = _Settings;
		}

		public void UpdateDebugArgs(string args)
		{
			_Settings.Arguments = args;
		}

		public IDisposable CreateCommitScope()
		{
			return new CustomDisposable(EndCommit);
		}

		[FormattingException("Debugged Application", "Contains the target path reported by CMake. This path will be substituted to $(SelectedCMakeTarget) when this target is debugged.")]
		public string DebuggedApplication => _Target.n1.c;

		[FormattingException("Command Line Arguments", "Specifies the arguments to the target. They will be substituted to $(SelectedCMakeTargetArgs) when this target is debugged.")]
		public string DebugArguments
		{
			get => _Settings.Arguments;
			set => _Settings.Arguments = value;
		}

		[FormattingException("Working Directory", "Specifies the working directory when launching the target. Will be subsitituted to $(SelectedCMakeTargetLaunchDir) when this target is debugged. Empty value defaults to the directory where the target is located.")]
		public string WorkingDirectory
		{
			get => _Settings.WorkingDirectory;
			set => _Settings.WorkingDirectory = value;
		}

		/// <summary>
		/// Writes back only when the settings differ from the initial ones. The entry is re-read
		/// from j5 and only Debug and TargetID are replaced, so its other parts keep their stored
		/// values. Unlike the header and advanced objects, this object does not call l1_4.
		/// </summary>
		void EndCommit()
		{
			if (!_Settings.Equals(_InitialSettings))
			{
				var newSettings = _Target.s1.j5.GetOrDefault(_Target.DisplayName);
				newSettings.Debug = _Settings;
				newSettings.TargetID = _Target.DisplayName;
				_Target.s1.j5[_Target.DisplayName] = newSettings;
				_Target.s1.o2();
			}
		}
	}

	public class TargetHeaderSettingsObject : CommitScopedSettingsObject
	{
		readonly CMakeTargetNode _Target;
		CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings _Settings;

		public TargetHeaderSettingsObject(CMakeTargetNode targetItem)
		{
			_Target = targetItem;
			_Settings = _Target.s1.j5.GetOrDefault(targetItem.DisplayName);
		}

		public IDisposable CreateCommitScope()
		{
			return new CustomDisposable(EndCommit);
		}

		[FormattingException("Header File Search Mode", "Allows VisualGDB to automatically discover header files in specified directories.")]
		public CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode HeaderDiscoveryMode
		{
			get => _Settings.HeaderDiscoveryMode;
			set => _Settings.HeaderDiscoveryMode = value;
		}

		[FormattingException("Header Directories for Solution Explorer", "Specifies header directories separated by ';' (absolute or relative to the target directory) where VisualGDB will search for header files. Leave empty to use the target directory.")]
		public string HeaderDirectories
		{
			// A null directory list reads as an empty string.
			get => string.Join(";", _Settings.AlternateHeaderDirectories ?? new string[0]);
			// Splitting drops empty entries, so "inc;;src" stores two directories and "" stores an
			// empty array; a null value stores null.
			set => _Settings.AlternateHeaderDirectories = value?.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
		}

		/// <summary>
		/// Compares against the entry freshly read from j5, treating null directory lists as empty.
		/// Only on a difference are the mode and directories stored back and o2 and l1_4 called.
		/// </summary>
		void EndCommit()
		{
			var newSettings = _Target.s1.j5.GetOrDefault(_Target.DisplayName);
			newSettings.TargetID = _Target.DisplayName;
			if (newSettings.HeaderDiscoveryMode != _Settings.HeaderDiscoveryMode ||
				!(_Settings.AlternateHeaderDirectories ?? new string[0]).SequenceEqual(newSettings.AlternateHeaderDirectories ?? new string[0]))
			{
				newSettings.AlternateHeaderDirectories = _Settings.AlternateHeaderDirectories;
				newSettings.HeaderDiscoveryMode = _Settings.HeaderDiscoveryMode;
				_Target.s1.j5[_Target.DisplayName] = newSettings;
				_Target.s1.o2();
				_Target.s1.l1_4();
			}
		}
	}

	public class TargetAdvancedSettingsObject : CommitScopedSettingsObject
	{
		readonly CMakeTargetNode _Target;
		CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings _Settings;

		public TargetAdvancedSettingsObject(CMakeTargetNode targetItem)
		{
			_Target = targetItem;
			_Settings = _Target.s1.j5.GetOrDefault(targetItem.DisplayName);
		}

		public IDisposable CreateCommitScope()
		{
			return new CustomDisposable(EndCommit);
		}

		[FormattingException("Alternate Name for Building", "Specifies the name that will be passed to Make/Ninja when building this target via context menu in Solution Explorer.")]
		public string HeaderDirectories
		{
			get => _Settings.AlternateNameForBuilding;
			set => _Settings.AlternateNameForBuilding = value;
		}

		/// <summary>
		/// Stores back and calls o2 and l1_4 only when AlternateNameForBuilding differs from the
		/// stored value.
		/// </summary>
		void EndCommit()
		{
			var newSettings = _Target.s1.j5.GetOrDefault(_Target.DisplayName);
			newSettings.TargetID = _Target.DisplayName;
			if (newSettings.AlternateNameForBuilding != _Settings.AlternateNameForBuilding)
			{
				newSettings.AlternateNameForBuilding = _Settings.AlternateNameForBuilding;
				_Target.s1.j5[_Target.DisplayName] = newSettings;
				_Target.s1.o2();
				_Target.s1.l1_4();
			}
		}
	}

	public partial class TargetDeploymentSettingsObject : CommitScopedSettingsObject
	{
		readonly CMakeTargetNode _Target;

		public TargetDeploymentSettingsObject(CMakeTargetNode targetItem)
		{
			_Target = targetItem;
			_Settings = _Target.s1.j5.GetOrDefault(targetItem.DisplayName).Deployment;
			_InitialSettings = _Settings;
		}

		public IDisposable CreateCommitScope()
		{
			return new CustomDisposable(EndCommit);
		}

		[FormattingException("Build Path", "Specifies the path to the target on the build machine.")]
		public string BuildPath => _Target.n1.c;

		[FormattingException("Deployment Path", "Specifies the path where the target will be deployed.")]
		public string DeploymentPath
		{
			// Shows the default pattern while no path is stored; setting the property stores the
			// value even when it equals that default.
			get => _Settings.Path ?? "$(DeployDir)/%(FileName)";
			set => _Settings.Path = value;
		}

		[FormattingException("Deployment Mode", "Specifies how the target will be deployed.")]
		public RemoteDebugSubsystemSettings.DeploymentCondition DeploymentMode
		{
			get => _Settings.Mode;
			set => _Settings.Mode = value;
		}

		[FormattingException("Deploy If Not Referenced", "If this setting is enabled, the target will be deployed even if it's not referenced by the target that is being debugged.")]
		public bool DeployIfNotSpecificallyReferenced
		{
			get => _Settings.DeployIfNotSpecificallyReferenced;
			set => _Settings.DeployIfNotSpecificallyReferenced = value;
		}

		[FormattingException("Deploy Versioned Binaries", "If this setting is enabled, the versioned copy of the library (libNAME.so.version) will be deployed as well.")]
		public bool DeployVersionedBinaries
		{
			// The stored flag is negated, so the property reads true while
			// DoNotDeployVersionedBinaries is false.
			get => !_Settings.DoNotDeployVersionedBinaries;
			set => _Settings.DoNotDeployVersionedBinaries = !value;
		}

		/// <summary>
		/// As in the debug object, only the Deployment part and TargetID are replaced in the
		/// freshly read entry, and only when something changed.
		/// </summary>
		void EndCommit()
		{
			if (!_Settings.Equals(_InitialSettings))
			{
				var newSettings = _Target.s1.j5.GetOrDefault(_Target.DisplayName);
				newSettings.Deployment = _Settings;
				newSettings.TargetID = _Target.DisplayName;
				_Target.s1.j5[_Target.DisplayName] = newSettings;
				_Target.s1.o2();
			}
		}
	}

	protected class TargetCommandHandler : k01<CMakeProject, ProjectModel2.ProjectTarget>
	{
		readonly CMakeTargetNode _Node;

		/// <summary>
		/// Set-startup and the two FileCommandId launch commands are enabled only for applications.
		/// uo.a is enabled only when bqb.l_2 is non-null, and r3.l7 is always enabled. Any command
		/// not matched here is answered by the base handler.
		/// </summary>
		public override bool? QueryStatus(object command)
		{
			if (command is uo)
			{
				switch ((uo)command)
				{
					case uo.a1:
						return _Node.IsApplication;
					case uo.e:
					case uo.f1:
						return true;
					case uo.a:
						return bqb.l_2 != null;
					case uo.m:
					case uo.g1:
					case uo.i1:
					case uo.g:
						return true;
					case uo.n:
						return true;
					default:
						break;
				}
			}
			else if (command is FileCommandId)
			{
				switch ((FileCommandId)command)
				{
					case FileCommandId.n61:
					case FileCommandId.jd:
						return _Node.IsApplication;
				}
			}
			else if (command is r3)
			{
				var r = (r3)command;
				if (r == r3.l7)
					return true;
			}

			return base.QueryStatus(command);
		}

		public TargetCommandHandler(CMakeTargetNode node) : base(node.s1, node.Model, null)
		{
			_Node = node;
			this.g_2 = uo.h1;
		}

		/// <summary>
		/// After its own dispatch, every command is also passed to base.ExecuteCommand, including
		/// the ones handled here.
		/// </summary>
		public override void ExecuteCommand(ICommandSource context, object command)
		{
			var project = bqb;
			if (command is uo)
			{
				switch ((uo)command)
				{
					case uo.a1:
						project.SetStartupTarget(_Node);
						break;
					case uo.f1:
						project.m1.EditTargetReferences(bqc);
						break;
					case uo.e:
						project.m1.AddCMakeReference(bqc);
						break;
					case uo.a:
						CommandRunner.a2.d_2.b3(project.RemoteHost, new is1.c(bqc.h1), null);
						break;
					case uo.m:
						project.BuildTarget(bqc, VirtualProjectBuildType.Build, false, false);
						break;
					case uo.g1:
						project.BuildTarget(bqc, VirtualProjectBuildType.Build, true, false);
						break;
					case uo.i1:
						project.BuildTarget(bqc, VirtualProjectBuildType.Clean, false, false);
						break;
					case uo.g:
						project.m1.AddResourceDirectory(_Node.Model);
						break;
					case uo.k:
						project.m1.OnTargetUpdated(_Node.Model);
						break;
					case uo.n:
						project.StartDebugSession(false, _Node.Model.p.name);
						break;
				}
			}
			else if (command is FileCommandId)
			{
				switch ((FileCommandId)command)
				{
					case FileCommandId.n61:
						// The two launch commands differ only in the third boolean passed to
						// LaunchDebugSession: false for n61, true for jd.
						project.LaunchDebugSession(project.ActiveConfigurationInfo, false, false, _Node);
						break;
					case FileCommandId.jd:
						project.LaunchDebugSession(project.ActiveConfigurationInfo, false, true, _Node);
						break;
				}
			}
			else if (command is r3)
			{
				if (((r3)command) == r3.l7)
				{
					// When bqc.d1 is null, the CMake version warning is shown first, and the
					// declaration lookup still runs afterwards.
					if (bqc.d1 == null)
						CMakeProject.ShowCMakeVersionWarning();
					_Node.ShowTargetDeclaration(project.m1.GetTargetInfo(bqc));
				}
			}
			base.ExecuteCommand(context, command);
		}
	}
}
