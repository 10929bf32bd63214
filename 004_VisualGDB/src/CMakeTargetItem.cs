/*
 * Shows one CMake target as a node in the project tree. It picks the node's icon from the target
 * type, builds the list of child source files, and supplies the property pages, delete, rename and
 * drag handling, and context-menu commands. The constructor calls UpdateFilter, which stores the
 * target, creates the command node, sets the display name and then calls GetChildNodes.
 * GetChildNodes turns the target's sources, added sources and component entries into FileNode
 * objects and flags them through FileFlagsResolver. It then groups them by CMake source groups, by
 * file category or by virtual folders, depending on project settings. Each nested settings object
 * reads the per-target entry from project.TargetSettings when it is created, lets a property page
 * edit it, and writes it back in EndCommit when the scope from CreateCommitScope is disposed.
 */
using MeldeTia.Tools;
using BSPEngine;
using Dravidor.GUI.Portable.FilesAndLists;
using Dravidor.ProjectSystems.BaseTypes;
using static VisualGDB.Core.CMakeClient.CMakeFileAPIModel;
using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Building;
using VirtualProjectBuildType = VisualGDB.ProjectEngine.VirtualProjectBuildType;
using VisualGDB.Backend.AdvancedProjectHelpers;
using static VisualGDB.Backend.AdvancedProjectHelpers.SourceFileCategories;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.CMakeClient;
using VisualGDB.Common_GUI.WPF;
using FileNode = SourceNodeBase<CMakeProject, VisualGDB.CMakeClient.CMakeImageIndex, ProjectModel2.ProjectTarget>.FileNode;
using FilterDefinition = SourceNodeBase<CMakeProject, VisualGDB.CMakeClient.CMakeImageIndex, ProjectModel2.ProjectTarget>.FilterDefinition;

internal class CMakeTargetItem : FileItemBase, EditableNode, DragItem, ITargetHolder<ProjectModel2.ProjectTarget>, ISymbolMapper, lr2, AnalysisResult, ch
{
    /// <summary>
    /// CMake target type string taken from the raw model in the constructor. UpdateFilter rejects
    /// later targets whose type differs, and both IsExecutable and the icon choice depend on this
    /// value.
    /// </summary>
    private string Type;
    /// <summary>
    /// Set once a target arrives with a load error. After that, every UpdateFilter call returns
    /// false without rebuilding the name or children, so the error text and error icon stay on the
    /// node. Target itself is still replaced on each call.
    /// </summary>
    private bool ignoreModelChanges;

    public bool IsExecutable
    {
        get
        {
            // Only the exact string "EXECUTABLE" counts. A null Type gives false.
            return Type == "EXECUTABLE";
        }
    }

    public ProjectModel2.ProjectTarget Target { get; private set; }

    /// <summary>
    /// Returns null for a null target; otherwise returns the raw model's name.
    /// </summary>
    public static string GetTargetName(ProjectModel2.ProjectTarget target)
    {
        if (target == null)
            return null;

        return target.RawModel.name;
    }

    /// <summary>
    /// Unlike GetTargetName, this tolerates a missing raw model or name and yields an empty string.
    /// The settings objects below use this result as their key into project.TargetSettings.
    /// </summary>
    public static string GetTargetNameOrEmpty(ProjectModel2.ProjectTarget target1)
    {
        return target1.RawModel?.name ?? "";
    }

    public string TargetName => GetTargetNameOrEmpty(Target);

    /// <summary>
    /// The drag-and-drop payload is the underlying project target, not this tree item.
    /// </summary>
    object DragItem.Data
    {
        get { return Target; }
    }

    /// <summary>
    /// Icons are chosen in two steps: first by type, then the debug-only override. A target with a
    /// DebugTarget therefore shows the DebugOnlyTarget icon whatever its type.
    /// </summary>
    public CMakeTargetItem(CMakeProject Owner, ProjectModel2.ProjectTarget target, bool ignoreLoadErrors = false)
        : base(Owner, true)
    {
        // Path2 is checked by UpdateFilter against each incoming target's full path. The debug and
        // deployment pages also show it as the target's path.
        Path2 = Owner.GetBrowseSettings(target.FullPath);
        if (Path2.Path == null)
            Path2 = default(BrowseSettings);
        Type = target.RawModel.type;

        Style = DefaultFolderKind.Target;

        // A null type is mapped to the empty string, so it falls through to the gear icon. Static
        // and object libraries that the project recognizes as test-framework targets get the
        // unit-test icon instead of the library icon.
        switch (Type ?? "")
        {
            case "EXECUTABLE":
                IconIndex = CMakeImageIndex.File_Application;
                break;
            case "SHARED_LIBRARY":
                IconIndex = CMakeImageIndex.File_SharedLibrary;
                break;
            case "STATIC_LIBRARY":
            case "OBJECT_LIBRARY":
                if (CMakeProject.IsTestFrameworkTarget(target))
                    IconIndex = CMakeImageIndex.UnitTest;
                else
                    IconIndex = CMakeImageIndex.File_StaticLibrary;
                break;
            default:
                IconIndex = CMakeImageIndex.File_Gear;
                break;
        }

        if (target.DebugTarget != null)
            IconIndex = CMakeImageIndex.DebugOnlyTarget;

        // With ignoreLoadErrors, UpdateFilter is not called. Target, Commands, Parent and
        // ShortName then stay unset until a later UpdateFilter call.
        if (!ignoreLoadErrors)
            UpdateFilter(target);
    }

    /// <summary>
    /// Lays files out into the target's virtual folder tree. Files are keyed by display name with
    /// the path comparer, and a null display name becomes an empty-string key. Returns null when
    /// either input is null, or when the folder has no subfolders and the call left the dictionary
    /// count unchanged. A null result tells the callers to fall back to ResolveItems. Otherwise the
    /// folder objects come first, followed by the files still left in the dictionary.
    /// </summary>
    private IEnumerable<IIdentifiable> CreateAdvancedBackendObject(IEnumerable<FileNode> bob, VirtualSourceFolder folder, string category)
    {
        if (folder == null || bob == null)
            return null;

        var overrideDict = bob.ToOverridingDictionary(x => project.GetItemDisplayName(x) ?? "", VirtualSourceFolder.PathComparer.Instance);
        int initialCount = overrideDict.Count;
        var backendObject = folder.CreateBackendObjectRecursively<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>(project, Target, overrideDict, category);
        if (folder.Subfolders.Count == 0 && overrideDict.Count == initialCount)
            return null;
        return backendObject.Children.Concat(overrideDict.Values.Cast<IIdentifiable>());

    }

    /// <summary>
    /// Virtual so derived items can supply their own command node. UpdateFilter uses the result
    /// both as Commands and as Parent.
    /// </summary>
    protected virtual TargetItemNode CreateNode()
    {
        return new TargetItemNode(this);
    }


    /// <summary>
    /// Returns true only when the node was rebuilt. Target is stored before the checks, so a
    /// rejected update still leaves Target pointing at the new object. An update is rejected when
    /// the path no longer matches Path2, when the type changed, or after a load error.
    /// </summary>
    public override bool UpdateFilter(object item)
    {
        ProjectModel2.ProjectTarget target = item as ProjectModel2.ProjectTarget;
        if (target == null)
            return false;

        Target = target;
        var folder = Path2;

        if (!folder.Matches(target.FullPath) || target.RawModel.type != Type || ignoreModelChanges)
            return false;

        // A new command node is created on each accepted update, and its base constructor receives
        // the current Target.
        var bob = CreateNode();
        Commands = bob;
        Parent = bob;

        string filterName;

        // The assignment inside the condition runs only for test-framework targets. Such a target
        // is shown under the cache lookup result for the TEST_FRAMEWORK_NAME key when that result
        // is non-null. Otherwise, when the DetectAmbiguousTargets setting is on and the target has
        // a name, the raw name is set. In every other case ShortName is cleared. A null CMakeCache
        // makes filterName null and falls through.
        if (CMakeProject.IsTestFrameworkTarget(target) && (filterName = project.CMakeCache == null ? null : KeyNameExtensions.ComposeKey(project.CMakeCache, target.RawModel.name, "TEST_FRAMEWORK_NAME")) != null)
        {
            ShortName = filterName;
        }
        else if (!string.IsNullOrEmpty(target.RawModel?.name) && AppHost.ActionRunner.Settings.CMake.DetectAmbiguousTargets)
            ShortName = target.RawModel.name;
        else
            ShortName = null;

        // Children are rebuilt before the load-error check. A target with a load error still gets
        // its child list; the error then overrides only the name and icon.
        UpdateChildrenRecursively2(GetChildNodes(false));

        var ie = target.RawModel?.LoadError;
        if (ie != null)
        {
            // The error message replaces the display name, and ignoreModelChanges keeps this state
            // on later updates.
            ShortName = ie.Message;
            IconIndex = CMakeImageIndex.Error;
            ignoreModelChanges = true;
        }

        return true;
    }

    /// <summary>
    /// Hook for derived classes to drop or reorder file nodes before grouping. The base version
    /// leaves the array unchanged.
    /// </summary>
    protected virtual void FilterSourceFiles(ref FileNode[] products)
    {
    }

    /// <summary>
    /// With explicitOnly, the flat file list is returned with no folder grouping; only resource
    /// directories and the extra nodes are added. The category groups are still filled and file
    /// icons are still assigned in that case.
    /// </summary>
    public IEnumerable<IIdentifiable> GetChildNodes(bool explicitOnly = false)
    {
        var target = Target;
        var folderInfo = new FolderInfo(target.SourceDirectory, project.SourceTreeMode);
        var flagsResolver = new FileFlagsResolver(project.CMakeCache);
        // Each compiled source becomes a FileNode holding three things: a path relative to the
        // target's source directory, flags from FileFlagsResolver, and the source record in Data.
        // CreateSourceGroupBackendObjects later reads that record for the CMake group. One
        // resolver is shared by all files, so flags are cached per compile group.
        FileNode[] objects = target.BuildData.Sources.EnsureNotNull().Where(x => !IsIgnoredSourceFile(x)).ArraySelect(f => new FileNode(f.File.MakeRelativeTo(folderInfo), Target, flagsResolver.GetFlags(f)) { Data = f });

        // Sources added through the edit manager are appended with no flags, so they show their
        // category icon.
        var ds = project.EditManager.GetTargetState(target);
        if (ds?.AddedSources?.Count > 0)
        {
            objects = objects.Concat(ds.AddedSources.Select(x => folderInfo.c(x)).Select(x => new FileNode(x, Target, Permissions.None))).ToArray();
        }

        if (target.ComponentEntries != null)
        {
            // Component entries already present as a source path are skipped, which avoids
            // duplicate nodes. The lookup set is built from the SourcePath of the nodes collected
            // so far.
            var existingEntries = objects.Select(x => x.SourcePath).ToHashSet(null);
            objects = objects.Concat(target.ComponentEntries.Where(x => !existingEntries.Contains(x)).Select(x => new FileNode(x.MakeRelativeTo(folderInfo), Target, Permissions.None))).ToArray();
        }

        FilterSourceFiles(ref objects);

        {
            var grouping = new Dictionary<string, FilterDefinition>();
            // Files whose extension matches no known category go into this fallback category,
            // which uses the generic file icon.
            var category = SourceFileCategory.MakeFallbackCategory(CMakeImageIndex.File_Generic);
            VirtualSourceFolder vsf;
            // vsf stays null when the target has no virtual folder. CreateAdvancedBackendObject
            // then returns null and the code falls back to ResolveItems.
            if (!project.TryGetVirtualFolder(target, CMakeProjectModel.FolderMode.VirtualFolders, out vsf, false))
                vsf = null;

            foreach (var objFile in objects)
            {
                // Files are collected into one FilterDefinition per category FilterName. Two
                // categories that share a FilterName share one group.
                var resolvedCategory = project.Service.Categories.Find(PathUtil2.Normalize(objFile.FileExtension)) ?? category;
                if (!grouping.TryGetValue(resolvedCategory.FilterName, out FilterDefinition record))
                    grouping[resolvedCategory.FilterName] = record = new FilterDefinition(resolvedCategory, target);

                // Icon precedence is: the Read flag shows the excluded-from-build icon; else the
                // Write flag, set when the compile group has a -coverage option, shows the
                // coverage icon; else the category icon is used. Example: a .h file with no
                // compile group and no tag gets Read, and so the excluded icon.
                if (objFile.HasOption(Permissions.Read))
                    objFile.kind = CMakeImageIndex.File_CPP_Excluded_From_Build;
                else if (objFile.HasOption(Permissions.Write))
                    objFile.kind = CMakeImageIndex.File_CPP_With_Coverage;
                else
                    objFile.kind = (CMakeImageIndex)resolvedCategory.AssignedIconKey;

                record.Items.Add(objFile);
            }

            IEnumerable<IIdentifiable> result;
            if (explicitOnly)
                result = objects;
            else
            {
                var settings = project.SourceTreeOptions;
                // CMake source groups win when the setting is on and the raw target defines at
                // least one group. Otherwise files are grouped by type, and within each type
                // optionally by path. With neither setting, the files are laid out as one list.
                if (project.ProjectItemSettings.FollowCMakeSourceGroups && (target.RawModel as Target)?.sourceGroups?.Length > 0)
                    result = CreateSourceGroupBackendObjects(objects);
                else if (project.ProjectItemSettings.GroupSourcesByTypes)
                {
                    if (project.ProjectItemSettings.GroupSourcesByPaths)
                        foreach (var entry in grouping.Values)
                        {
                            // Inside each type group, only FileNode items are placed into virtual
                            // folders, and non-file items already in the group are appended after
                            // them. With no virtual folder layout, ResolveItems builds the
                            // path-based tree instead. A VirtualFolderItem gives it a folder path
                            // for this target and filter.
                            var collapsedFilters = CreateAdvancedBackendObject(entry.Items.OfType<FileNode>(), vsf, entry.FilterName)?.Concat(entry.Items.Where(x => !(x is FileNode)));
                            if (collapsedFilters != null)
                                entry.Items = collapsedFilters.ToList();
                            else
                                entry.Items = ResolveItems(project.ProjectItemSettings.GroupSourcesByPaths, new FolderInfo(target.SourceDirectory, PathKind.c), entry.Items, Target, settings, ds?.AttachedEntries, new VirtualFolderItem(target, entry)).ToList();
                        }
                    // Type groups are ordered by category priority.
                    result = grouping.Values.OrderBy(x => x.Priority).Cast<IIdentifiable>();
                }
                else
                {
                    // Without type grouping, the whole file list goes through the same choice
                    // between virtual folders and ResolveItems, with no category and no folder
                    // item.
                    var collapsedFilters = CreateAdvancedBackendObject(objects, vsf, null);
                    if (collapsedFilters != null)
                        result = collapsedFilters;
                    else
                        result = ResolveItems(project.ProjectItemSettings.GroupSourcesByPaths, new FolderInfo(target.SourceDirectory, PathKind.c), objects, Target, settings, ds?.AttachedEntries, null);
                }
            }

            // Resource directories are appended after the sources. PrependExtraNodes then puts the
            // target's own child nodes in front.
            if (target.ResourceDirectories != null && target.ResourceDirectories.Length > 0)
                result = result.Concat(target.ResourceDirectories.Cast<IIdentifiable>());

            PrependExtraNodes(ref result);
            return result;
        }
    }

    /// <summary>
    /// Only generated sources can be hidden. A generated entry is dropped when the lower-cased
    /// result of PathUtil2.GetFullPathOrNull on its file name equals ".o" or ".obj".
    /// </summary>
    private bool IsIgnoredSourceFile(ProjectModel2.BuildConfig.CMakeSourceFile sourceFile)
    {
        if (!sourceFile.IsGenerated)
            return false;
        string extension = PathUtil2.GetFullPathOrNull(sourceFile.File.FileName)?.ToLower();
        return extension == ".o" || extension == ".obj";
    }

    /// <summary>
    /// Builds a folder tree from each file's CMake source-group name. Files listed in a
    /// RemovedFiles modification get no folder but are still put into roots, which is keyed by
    /// FileExtension. When two nodes share a key, the later node replaces the earlier one.
    /// </summary>
    private IEnumerable<IIdentifiable> CreateSourceGroupBackendObjects(FileNode[] objects)
    {
        SourceGroupFolder sourceGroupFolder = new SourceGroupFolder(null);
        var roots = new Dictionary<string, FileNode>(VirtualSourceFolder.PathComparer.Instance);
        // excludedFiles is null when the target has no modifications. The != true check below then
        // treats every file as included.
        HashSet<string> excludedFiles = Target.Modifications?.Items.Where(x => x.Type == ProjectModel2.ModificationType.RemovedFiles).SelectMany(x => x.Files.EnsureNotNull()).ToHashSet2(VirtualSourceFolder.PathComparer.Instance);

        foreach (var o in objects)
        {
            if (excludedFiles?.Contains(o.FileExtension) != true)
            {
                // Only nodes built from CMake source records carry a group. Added sources and
                // component entries go straight to the root folder. A missing group gives a null
                // name, which is passed to CreateFolderRecursively as is.
                if (o.Data is ProjectModel2.BuildConfig.CMakeSourceFile cpp)
                {
                    var filter = sourceGroupFolder.CreateFolderRecursively(cpp.Group?.Group.name);
                    filter.Files.Add(o.FileExtension);
                }
                else
                    sourceGroupFolder.Files.Add(o.FileExtension);
            }
            roots[o.FileExtension] = o;
        }

        // Modifications are applied after all files are placed, so they act on the full tree.
        if (Target.Modifications != null)
            sourceGroupFolder.ApplyModifications(Target.Modifications);

        var result = sourceGroupFolder.CreateBackendObjectRecursively<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>(project, Target, roots, "(root)");
        // When the tree has no subfolders and roots still holds as many entries as there are
        // objects, the plain array is returned instead of tree objects.
        if (result.Subfolders.Length == 0 && roots.Count == objects.Length)
            return objects;
        return result.Children.Concat(roots.Values.Cast<IIdentifiable>());
    }

    /// <summary>
    /// Virtual. The base version puts the target's own children ahead of the file nodes.
    /// </summary>
    protected virtual void PrependExtraNodes(ref IEnumerable<IIdentifiable> children)
    {
        children = Target.Children.Concat(children);
    }

    /// <summary>
    /// Hook for derived classes to append pages. CreateProperties calls it last, after the Advanced
    /// page.
    /// </summary>
    protected virtual void AddSettingsPages(List<PropertyPageEntry> pages)
    {
    }

    /// <summary>
    /// Holds the debug page object from the latest CreateProperties call that built a Debug page.
    /// It is null until such a call.
    /// </summary>
    public TargetDebugSettingsObject DebugSettingsObject { get; private set; }

    /// <summary>
    /// Debug-only targets get only a Debug page. Regular targets get, in order: Debug (executables
    /// only), Headers, Deployment (remote builds only), the edit manager's pages, Advanced, and
    /// then whatever AddSettingsPages adds. The edit manager call also returns locationInfo, which
    /// BrowseObject shows as the declaration location.
    /// </summary>
    public override BrowseNode CreateProperties()
    {
        PropertyBag bag;
        if (Target?.DebugTarget != null)
        {
            bag = new PropertyBag(new DebugOnlyBrowseObject(this), Label, "Debug-only Target Properties");
            bag.Pages = new[]
            {
                new PropertyPageEntry { Page = DebugSettingsObject = new TargetDebugSettingsObject(this), PageType = project.Service.Pages.DebugPageType, Title = "Debug" }
            };
        }
        else
        {
            BuildTools.BuildRuleInfo locationInfo;
            PropertyPageEntry[] extraPages = project.EditManager.GetItems(this, null, out locationInfo);
            bag = new PropertyBag(new BrowseObject(this, locationInfo), Label, "CMake Target Properties");
            var pages = new List<PropertyPageEntry>();
            if (IsExecutable)
                pages.Add(new PropertyPageEntry { Page = DebugSettingsObject = new TargetDebugSettingsObject(this), PageType = project.Service.Pages.DebugPageType, Title = "Debug" });

            pages.Add(new PropertyPageEntry { Page = new TargetHeaderSettingsObject(this), PageType = project.Service.Pages.HeadersPageType, Title = "Headers (Files Window)" });

            if (project.IsRemoteBuild)
                pages.Add(new PropertyPageEntry { Page = new TargetDeploymentSettingsObject(this), PageType = project.Service.Pages.DeploymentPageType, Title = "Deployment" });

            pages.AddRange(extraPages);
            pages.Add(new PropertyPageEntry { Page = new TargetAdvancedSettingsObject(this), PageType = project.Service.Pages.AdvancedPageType, Title = "Advanced" });
            AddSettingsPages(pages);
            bag.Pages = pages.ToArray();
        }
        return bag;
    }

    public override string ToString()
    {
        return Target?.RawModel?.name ?? "(unknown target)";
    }

    /// <summary>
    /// Modified targets are shown in bold.
    /// </summary>
    public void SetModified(bool modified)
    {
        IsBold = modified;
    }

    public virtual DeleteFlags GetSupportedDeleteFlags()
    {
        // Debug-only targets and targets defined in a CMake file (the first backtrace entry has a
        // file path) can be removed from the project; other targets cannot.
        if (Target?.DebugTarget == null && Target?.BacktraceEntries?.FirstOrDefault().RawFilePath == null)
            return DeleteFlags.None;
        return DeleteFlags.RemoveFromProject;
    }

    /// <summary>
    /// Renaming is allowed only when the first backtrace entry carries a file path.
    /// </summary>
    public virtual bool CanRename() => Target?.BacktraceEntries?.FirstOrDefault().RawFilePath != null;

    /// <summary>
    /// The edit label comes from the edit manager, not from ShortName or the raw name.
    /// </summary>
    public virtual string GetEditLabel() => project.EditManager.GetTargetName(Target);

    ProjectModel2.ProjectTarget ITargetHolder<ProjectModel2.ProjectTarget>.Value2
    {
        get { return Target; }
    }

    /// <summary>
    /// Debug-only targets live only in the project settings. Deleting one filters it out of
    /// DebugOnlyTargets by path, saves the settings and reloads the project. All other targets are
    /// removed through the edit manager.
    /// </summary>
    public virtual void Delete(bool state)
    {
        if (Target?.DebugTarget != null)
        {
            var settings = project.ProjectModeSettings;
            // A null DebugOnlyTargets list stays null.
            settings.DebugOnlyTargets = project.ProjectModeSettings.DebugOnlyTargets?.Where(x => x.Path != Target.DebugTarget.Path).ToArray();
            project.SaveSettings();
            project.OnProjectLoaded();
            return;
        }
        project.EditManager.RemoveTarget(Target, true);
    }

    public virtual void Rename(string newName)
    {
        project.EditManager.RenameTarget(Target, newName);
    }

    public void OnSavedAs(string path)
    {
    }

    /// <summary>
    /// Returns Control only when no dragged item is something other than a target item, so an empty
    /// set also yields Control.
    /// </summary>
    public ModifierKeys2 GetAllowedEffects(IEnumerable<DragItem> items)
    {
        if (items.FirstOrDefault(x => !(x is CMakeTargetItem)) != null)
            return ModifierKeys2.None;
        return ModifierKeys2.Control;
    }

    /// <summary>
    /// Files and folders can be dropped on the target only when the project has no remote file
    /// system and Target is set. MapSymbols then moves them into this target through
    /// FolderItem.MoveItemsTo with an empty folder path.
    /// </summary>
    public ModifierKeys2 SelectSymbols(IEnumerable<DragItem> items)
    {
        if (project.RemoteFileSystem == null && items.Any(x => x is CMakeFileItem || x is FolderItem) && Target != null)
            return ModifierKeys2.Control;
        return ModifierKeys2.None;
    }

    public void MapSymbols(IEnumerable<DragItem> items, ModifierKeys2 keys)
    {
        FolderItem.MoveItemsTo(project, Target, "", items);
    }

    /// <summary>
    /// Property-grid view of the target. Values are read from the item on each access, so they
    /// follow the current Target.
    /// </summary>
    public class BrowseObject
    {
        private readonly CMakeTargetItem _Item;
        private readonly BuildTools.BuildRuleInfo _LocationInfo;

        public BrowseObject(CMakeTargetItem item, BuildTools.BuildRuleInfo locationInfo)
        {
            _Item = item; _LocationInfo = locationInfo;
        }

        public string Name => _Item.Label;
        public string Type => _Item.Target?.RawModel.type;

        public string FullPath => _Item.Target?.FullPath;

        public string SourceDirectory => _Item.Target?.SourceDirectory;
        public string BuildDirectory => _Item.Target?.BuildDirectory;

        /// <summary>
        /// Falls back to "(unknown)" when the edit manager supplied no location info.
        /// </summary>
        public string DeclarationLocation => _LocationInfo?.Location.ToString() ?? "(unknown)";

        public string MatchingLayoutRuleName => _LocationInfo?.Definition?.Name;

        public string RawName => _Item.Target?.RawModel?.name;
    }

    /// <summary>
    /// Browse object for debug-only targets. Path shows "???" when the item, target or debug target
    /// is null.
    /// </summary>
    public class DebugOnlyBrowseObject
    {
        private readonly CMakeTargetItem _Item;

        public DebugOnlyBrowseObject(CMakeTargetItem targetItem)
        {
            _Item = targetItem;
        }

        public string Path => _Item?.Target?.DebugTarget?.Path ?? "???";
    }

    /// <summary>
    /// Computes a file's flags. Read is shown as excluded from build, and Write is shown as
    /// coverage-enabled. Group results are cached per compile group, so each group's compile
    /// fragments are scanned once per resolver.
    /// </summary>
    private class FileFlagsResolver
    {
        private readonly Dictionary<ProjectModel2.BuildConfig.CompileGroupInfo, Permissions> _FlagsByGroup;
        private readonly IArtifactSource _ArtifactSource;

        public FileFlagsResolver(IArtifactSource artifactSource)
        {
            _FlagsByGroup = new Dictionary<ProjectModel2.BuildConfig.CompileGroupInfo, Permissions>();
            _ArtifactSource = artifactSource;
        }

        /// <summary>
        /// An explicit tag overrides the Read bit both ways: true adds it and false removes it,
        /// while Write is left as is. Example: a header with no compile group yields Read, and a
        /// false tag turns that into None.
        /// </summary>
        public Permissions GetFlags(ProjectModel2.BuildConfig.CMakeSourceFile file)
        {
            Permissions flags = GetGroupFlags(file);
            if (file.Tag.HasValue)
            {
                if (file.Tag.Value)
                    flags |= Permissions.Read;
                else
                    flags &= ~Permissions.Read;
            }
            return flags;
        }

        private Permissions GetGroupFlags(ProjectModel2.BuildConfig.CMakeSourceFile file)
        {
            // Files without a compile group are treated by extension: headers get Read, anything
            // else gets None.
            if (file.CompileGroup == null)
            {
                if (CMakeProjectModel.IsHeaderFile(file.File.e))
                    return Permissions.Read;
                return Permissions.None;
            }

            Permissions flags;
            if (!_FlagsByGroup.TryGetValue(file.CompileGroup, out flags))
            {
                flags = Permissions.None;
                string coverageFlag = "-coverage";
                // A null group gives an empty fragment list and thus None. The option counts only
                // at the start of a fragment or right after whitespace. Example: "-O2 -coverage"
                // sets Write, but "-fprofile-coverage" does not, because the character before the
                // match is 'e'.
                foreach (var fragment in file.CompileGroup.Group?.compileCommandFragments ?? new TargetBase.CommandFragment[0])
                {
                    if (fragment.fragment != null)
                    {
                        int index = fragment.fragment.IndexOf(coverageFlag);
                        if (index != -1 && (index == 0 || char.IsWhiteSpace(fragment.fragment[index - 1])))
                            flags |= Permissions.Write;
                    }
                }
                _FlagsByGroup[file.CompileGroup] = flags;
            }
            return flags;
        }
    }

    private class VirtualFolderItem : IItemProvider
    {
        private readonly ProjectModel2.ProjectTarget _Target;
        private readonly FilterDefinition _Filter;

        public VirtualFolderItem(ProjectModel2.ProjectTarget target, FilterDefinition filter)
        {
            _Target = target;
            _Filter = filter;
        }

        public string FolderPath => "tfolder://[" + _Target.UniqueID + "]/" + _Filter.FilterName;
    }

    /// <summary>
    /// _InitialSettings holds the value read at construction. EndCommit writes back and saves only
    /// when _Settings no longer Equals it. The entry is keyed by TargetName.
    /// </summary>
    public class TargetDebugSettingsObject : ICommitScopeFactory
    {
        private readonly CMakeTargetItem _Target;
        private CMakeBuildSubsystemSettings.CMakeTargetDebugSettings _Settings;
        private readonly CMakeBuildSubsystemSettings.CMakeTargetDebugSettings _InitialSettings;

        public TargetDebugSettingsObject(CMakeTargetItem targetItem)
        {
            _Target = targetItem;
            _Settings = _Target.project.TargetSettings.GetOrDefault(targetItem.TargetName).Debug;
            _InitialSettings = _Settings;
        }

        public void UpdateDebugArgs(string args)
        {
            _Settings.Arguments = args;
        }

        /// <summary>
        /// The returned scope runs EndCommit on Dispose, so edits made through the properties are
        /// stored when the caller disposes the scope.
        /// </summary>
        public IDisposable CreateCommitScope()
        {
            return new ActionDisposable(EndCommit);
        }

        [FormattingException("Debugged Application", "Contains the target path reported by CMake. This path will be substituted to $(SelectedCMakeTarget) when this target is debugged.")]
        public string DebuggedApplication => _Target.Path2.Path;

        [FormattingException("Command Line Arguments", "Specifies the arguments to the target. They will be substituted to $(SelectedCMakeTargetArgs) when this target is debugged.")]
        public string DebugArguments
        {
            get { return _Settings.Arguments; }
            set { _Settings.Arguments = value; }
        }

        [FormattingException("Working Directory", "Specifies the working directory when launching the target. Will be subsitituted to $(SelectedCMakeTargetLaunchDir) when this target is debugged. Empty value defaults to the directory where the target is located.")]
        public string WorkingDirectory
        {
            get { return _Settings.WorkingDirectory; }
            set { _Settings.WorkingDirectory = value; }
        }



        private void EndCommit()
        {
            if (!_Settings.Equals(_InitialSettings))
            {
                // The stored entry is read again and only its Debug part is replaced; its other
                // parts are kept as stored.
                var ts = _Target.project.TargetSettings.GetOrDefault(_Target.TargetName);
                ts.Debug = _Settings;
                ts.TargetID = _Target.TargetName;
                _Target.project.TargetSettings[_Target.TargetName] = ts;
                _Target.project.SaveSettings();
            }
        }
    }

    /// <summary>
    /// Keys the settings by a name that TargetKey resolves through the edit manager in ReadName
    /// mode each time it is read. On commit it saves and then reloads the project.
    /// </summary>
    public class TargetHeaderSettingsObject : ICommitScopeFactory
    {
        private readonly CMakeTargetItem _Target;
        private CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings _Settings;

        public TargetHeaderSettingsObject(CMakeTargetItem targetItem)
        {
            _Target = targetItem;
            _Settings = _Target.project.TargetSettings.GetOrDefault(TargetKey);
        }

        string TargetKey
        {
            get
            {
                var t = _Target.Target;
                _Target.project.EditManager.PrepareTarget(ref t, CMakeEditManager.ResolveMode.ReadName);
                return GetTargetNameOrEmpty(t);
            }
        }

        public IDisposable CreateCommitScope()
        {
            return new ActionDisposable(EndCommit);
        }



        [FormattingException("Header Files in Solution Explorer", "Allows VisualGDB to automatically discover header files in specified directories.")]
        public CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode HeaderDiscoveryMode
        {
            get { return _Settings.HeaderDiscoveryMode; }
            set { _Settings.HeaderDiscoveryMode = value; }
        }

        [FormattingException("Header Directories for Solution Explorer", "Specifies header directories separated by ';' (absolute or relative to the target directory) where VisualGDB will search for header files. Leave empty to use the target directory.")]
        public string HeaderDirectories
        {
            get { return string.Join(";", _Settings.AlternateHeaderDirectories ?? new string[0]); }
            // Splitting drops empty pieces, so "inc;;src;" becomes two entries. A null value
            // clears the list.
            set { _Settings.AlternateHeaderDirectories = value?.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries); }
        }
        private void EndCommit()
        {
            var key = TargetKey;
            var ts = _Target.project.TargetSettings.GetOrDefault(key);
            ts.TargetID = key;

            // Compares with the stored entry, not with a snapshot taken at construction. A null
            // directory list compares equal to an empty one.
            if (ts.HeaderDiscoveryMode != _Settings.HeaderDiscoveryMode || !Enumerable.SequenceEqual(_Settings.AlternateHeaderDirectories ?? new string[0], ts.AlternateHeaderDirectories ?? new string[0]))
            {
                ts.AlternateHeaderDirectories = _Settings.AlternateHeaderDirectories;
                ts.HeaderDiscoveryMode = _Settings.HeaderDiscoveryMode;
                _Target.project.TargetSettings[key] = ts;
                _Target.project.SaveSettings();
                _Target.project.OnProjectLoaded();
            }
        }
    }


    /// <summary>
    /// Saves and reloads the project only when the alternate build name or the additional-variables
    /// list differs from the stored entry.
    /// </summary>
    public class TargetAdvancedSettingsObject : ICommitScopeFactory
    {
        private readonly CMakeTargetItem _Target;
        private CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings _Settings;

        public IValueEditor AdditionalVariables { get; private set; }

        public TargetAdvancedSettingsObject(CMakeTargetItem targetItem)
        {
            _Target = targetItem;
            _Settings = _Target.project.TargetSettings.GetOrDefault(targetItem.TargetName);
            AdditionalVariables = new VariablesPropertyImpl(this);
        }

        public IDisposable CreateCommitScope()
        {
            return new ActionDisposable(EndCommit);
        }


        [FormattingException("Alternate Name for Building", "Specifies the name that will be passed to Make/Ninja when building this target via context menu in Solution Explorer.")]
        public string AlternateNameForBuilding
        {
            get { return _Settings.AlternateNameForBuilding; }
            set { _Settings.AlternateNameForBuilding = value; }
        }


        private void EndCommit()
        {
            var ts = _Target.project.TargetSettings.GetOrDefault(_Target.TargetName);
            ts.TargetID = _Target.TargetName;
            // Null variable arrays compare equal to empty ones, and the elements are compared in
            // order.
            if (ts.AlternateNameForBuilding != _Settings.AlternateNameForBuilding || !((ts.AdditionalInternalVariables ?? new PropertyDictionary.KeyValue[0]).SequenceEqual(_Settings.AdditionalInternalVariables ?? new PropertyDictionary.KeyValue[0])))
            {
                ts.AlternateNameForBuilding = _Settings.AlternateNameForBuilding;
                ts.AdditionalInternalVariables = _Settings.AdditionalInternalVariables;
                _Target.project.TargetSettings[_Target.TargetName] = ts;
                _Target.project.SaveSettings();
                _Target.project.OnProjectLoaded();
            }
        }

        /// <summary>
        /// Value editor for the variables list. The list is shown joined by ';', and the one
        /// suggested value opens a list editor instead of being stored.
        /// </summary>
        private class VariablesPropertyImpl : IValueEditor
        {
            private readonly TargetAdvancedSettingsObject _Object;
            private const string EditLinkText = "<Edit...>";

            public VariablesPropertyImpl(TargetAdvancedSettingsObject obj)
            {
                _Object = obj;
            }

            public object[] SuggestedValues
            {
                get
                {
                    return new string[] { EditLinkText };
                }
            }

            public object Value
            {
                get { return string.Join(";", _Object._Settings.AdditionalInternalVariables.EnsureNotNull().ArraySelect(v => v.ToString())); }
                set
                {
                    // Choosing the edit link opens the list dialog. A null result leaves the
                    // settings unchanged; otherwise empty lines are dropped and each line is
                    // parsed as a key/value.
                    if (value?.ToString() == EditLinkText)
                    {
                        var newValue = ListEditWindow.Run("Edit Additional Internal Variables", ListType.Variable, _Object._Settings.AdditionalInternalVariables.EnsureNotNull().ArraySelect(v => v.ToString()), ';');
                        if (newValue != null)
                            _Object._Settings.AdditionalInternalVariables = newValue.Where(x => x != "").ArraySelect(s => PropertyDictionary.KeyValue.FromString(s));
                    }
                    else
                        _Object._Settings.AdditionalInternalVariables = (value?.ToString()?.Split(';')).EnsureNotNull().Where(x => x != "").ArraySelect(s => PropertyDictionary.KeyValue.FromString(s));
                }
            }

            public bool SupportsCustomValues
            {
                get { return true; }
            }

            /// <summary>
            /// No value is ever reported as the default.
            /// </summary>
            public bool IsDefaultValue(object value)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Same snapshot-and-compare pattern as the debug page, applied to the Deployment part of the
    /// stored entry.
    /// </summary>
    public class TargetDeploymentSettingsObject : ICommitScopeFactory
    {
        private readonly CMakeTargetItem _Target;
        private CMakeBuildSubsystemSettings.CMakeTargetDeploymentSettings _Settings;
        private readonly CMakeBuildSubsystemSettings.CMakeTargetDeploymentSettings _InitialSettings;

        public TargetDeploymentSettingsObject(CMakeTargetItem targetItem)
        {
            _Target = targetItem;
            _Settings = _Target.project.TargetSettings.GetOrDefault(targetItem.TargetName).Deployment;
            _InitialSettings = _Settings;
        }


        public IDisposable CreateCommitScope()
        {
            return new ActionDisposable(EndCommit);
        }

        [FormattingException("Build Path", "Specifies the path to the target on the build machine.")]
        public string BuildPath
        {
            // Read-only; taken from the item's browse settings.
            get { return _Target.Path2.Path; }
        }

        [FormattingException("Deployment Path", "Specifies the path where the target will be deployed.")]
        public string DeploymentPath
        {
            // Shows the default pattern when no path is stored. Reading does not write that
            // pattern back.
            get { return _Settings.Path ?? "$(DeployDir)/%(FileName)"; }
            set { _Settings.Path = value; }
        }

        [FormattingException("Deployment Mode", "Specifies how the target will be deployed.")]
        public RemoteDebugSubsystemSettings.DeploymentCondition DeploymentMode
        {
            get { return _Settings.Mode; }
            set { _Settings.Mode = value; }
        }

        [FormattingException("Deploy If Not Referenced", "If this setting is enabled, the target will be deployed even if it's not referenced by the target that is being debugged.")]
        public bool DeployIfNotSpecificallyReferenced
        {
            get { return _Settings.DeployIfNotSpecificallyReferenced; }
            set { _Settings.DeployIfNotSpecificallyReferenced = value; }
        }

        [FormattingException("Deploy Versioned Binaries", "If this setting is enabled, the versioned copy of the library (libNAME.so.version) will be deployed as well.")]
        public bool DeployVersionedBinaries
        {
            // Inverted mapping onto the stored DoNotDeployVersionedBinaries flag.
            get { return !_Settings.DoNotDeployVersionedBinaries; }
            set { _Settings.DoNotDeployVersionedBinaries = !value; }
        }

        [FormattingException("Additional Names for Deployment", "Specifies additional names of the library (e.g. libNAME.so.version) that will be deployed together with the main instance, separated by ';'.")]
        public string AdditionalNamesForDeployment
        {
            get { return _Settings.AdditionalNamesForDeplyoment; }
            set { _Settings.AdditionalNamesForDeplyoment = value; }
        }


        private void EndCommit()
        {
            if (!_Settings.Equals(_InitialSettings))
            {
                var ts = _Target.project.TargetSettings.GetOrDefault(_Target.TargetName);
                ts.Deployment = _Settings;
                ts.TargetID = _Target.TargetName;
                _Target.project.TargetSettings[_Target.TargetName] = ts;
                _Target.project.SaveSettings();
            }
        }
    }

    /// <summary>
    /// Context-menu handler. The base constructor binds it to the item's project and the Target
    /// current at construction.
    /// </summary>
    protected class TargetItemNode : CommandHandlerBase<CMakeProject, ProjectModel2.ProjectTarget>, DynamicCommandProvider, ICommandHandler
    {
        private readonly CMakeTargetItem _Item;

        public TargetItemNode(CMakeTargetItem item)
            : base(item.project, item.Target, null)
        {
            _Item = item;
            CommandGroupId = CommandId.ComponentMenu;
        }

        /// <summary>
        /// Known command IDs and groups get their own enablement; anything else goes to the base
        /// handler. Set-as-startup and the l and g groups are enabled only for executables.
        /// Open-terminal is enabled only when the project has a remote file system.
        /// </summary>
        public override bool? GetCommandState(object command)
        {
            if (command is CommandId id)
            {
                switch (id)
                {
                    case CommandId.SetAsStartupTarget:
                        return _Item.IsExecutable;
                    case CommandId.ReferenceCMakeFolder:
                    case CommandId.AddReference:
                        return true;
                    case CommandId.OpenTerminalHere:
                        return Project.RemoteFileSystem != null;
                    case CommandId.BuildTargets:
                    case CommandId.InstallTargets:
                    case CommandId.CleanTarget:
                    case CommandId.AddResourceDirectory:
                        return true;
                    case CommandId.StepIntoTargetDefinition:
                        return true;
                    case CommandId.DisableCodeCoverage:
                        // The two coverage commands ask the edit manager with opposite flags:
                        // false for disable, true for enable.
                        return Project.EditManager.IsSourceIgnored(Target, false, null);
                    case CommandId.EnableCodeCoverage:
                        return Project.EditManager.IsSourceIgnored(Target, true, null);
                }
            }
            else if (command is CommandGroup group)
            {
                switch (group)
                {
                    case CommandGroup.l:
                    case CommandGroup.g:
                        return _Item.IsExecutable;
                    case CommandGroup.i:
                        return true;
                }
            }
            return base.GetCommandState(command);
        }

        /// <summary>
        /// After the matching action runs, the base handler is called for every command as well.
        /// </summary>
        public override void ExecuteCommand(ICommandSource args, object command)
        {
            CMakeProject cmakeProject = Project;
            if (command is CommandId id)
            {
                switch (id)
                {
                    case CommandId.SetAsStartupTarget:
                        cmakeProject.SetStartupTarget(_Item);
                        break;
                    case CommandId.AddReference:
                        Project.EditManager.ManageTargetReferences(Target);
                        break;
                    case CommandId.ReferenceCMakeFolder:
                        Project.EditManager.AddReferenceToCMakeDirectory(Target);
                        break;
                    case CommandId.OpenTerminalHere:
                        AppHost.ActionRunner.ActiveSession.ShowTerminal(Project.RemoteHost, new RemoteHostSettingsSource.WorkingDirectorySource(Target.SourceDirectory), null);
                        break;
                    // Build and install both use the Build type and differ in the first boolean.
                    // Clean uses the Clean type.
                    case CommandId.BuildTargets:
                        Project.BuildTarget(Target, VirtualProjectBuildType.Build, false, false);
                        break;
                    case CommandId.InstallTargets:
                        Project.BuildTarget(Target, VirtualProjectBuildType.Build, true, false);
                        break;
                    case CommandId.CleanTarget:
                        Project.BuildTarget(Target, VirtualProjectBuildType.Clean, false, false);
                        break;
                    case CommandId.AddResourceDirectory:
                        Project.EditManager.AddResourceDirectory(_Item.Target);
                        break;
                    case CommandId.DebugTargetProperties:
                        Project.EditManager.OnTargetSelected(_Item.Target);
                        break;
                    case CommandId.StepIntoTargetDefinition:
                        Project.StartDebugSession(false, _Item.Target.RawModel?.name);
                        break;
                    case CommandId.EnableCodeCoverage:
                        Project.EditManager.ApplyReferenceChange(Target, true, null);
                        break;
                    case CommandId.DisableCodeCoverage:
                        Project.EditManager.ApplyReferenceChange(Target, false, null);
                        break;
                }
            }
            else if (command is CommandGroup group)
            {
                switch (group)
                {
                    // The l and g groups differ only in the third LaunchDebugSession argument.
                    case CommandGroup.l:
                        cmakeProject.LaunchDebugSession(cmakeProject.ActiveConfiguration, false, true, _Item);
                        break;
                    case CommandGroup.g:
                        cmakeProject.LaunchDebugSession(cmakeProject.ActiveConfiguration, false, false, _Item);
                        break;
                    case CommandGroup.i:
                        Project.ShowTargetBacktrace(Target);
                        break;
                }
            }
            base.ExecuteCommand(args, command);
        }

        /// <summary>
        /// Returns commands only for the custom-shortcut context, built from the project's debugger
        /// setups for this item. Any other context gets null.
        /// </summary>
        public DynamicCommandItem[] GetCommands(object context)
        {
            if (context is ContextKind kind && kind == ContextKind.AddCustomShortcuts)
                return Project.CreateDebuggerSetups(_Item);
            return null;
        }
    }
}
