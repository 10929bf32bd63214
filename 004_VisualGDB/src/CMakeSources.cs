/*
 * Builds solution-explorer nodes for a CMake project from a ProjectModel2. ReferenceItem shows one
 * library a target links to, and can remove it by clearing the matching target_link_libraries
 * entry and recording the removal in the owner target's edit state. ProjectItem2 is the project
 * root: each UpdateFilter call rebuilds its children from the model, first as virtual folders from
 * the project settings (with targets attached to them by unique ID), then as targets or
 * configurations, then as extra sections. Its nested CommandHandlerBase turns project-level
 * commands into CMakeProject calls and enables them according to the project's load state. Edits
 * made here end by scheduling a project reload, so the tree is rebuilt from fresh data.
 */
using MeldeTia.Tools;
using ZalmeZa.Building;
using ZalmeZa.CodeModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.CMakeClient;
using static VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings;

internal class ReferenceItem : FileItemBase, EditableNode
{
    /// <summary>
    /// Replaced only by UpdateFilter, and only with an entry whose Key equals the current one.
    /// </summary>
    private ProjectModel2.ReferenceEntry _DirectReference;

    /// <summary>
    /// The linked-library entry the node shows (the newest one UpdateFilter took).
    /// </summary>
    protected ProjectModel2.ReferenceEntry Reference => _DirectReference;

    public ReferenceItem(CMakeProject hostingProject, ProjectModel2.ReferenceEntry reference) : base(hostingProject, false)
    {
        Style = DefaultFolderKind.Reference;
        // The initial label; the UpdateFilter call below may replace it with a test-framework
        // name.
        this.ShortName = reference.TargetName;
        IconIndex = CMakeImageIndex.Reference;
        _DirectReference = reference;
        // _DirectReference is assigned first so that the key comparison in UpdateFilter succeeds
        // and the icon and label are chosen for this entry.
        UpdateFilter(reference);
    }

    public class BrowseObject
    {
        private readonly ReferenceItem _Item;

        public BrowseObject(ReferenceItem sourceFileItem)
        {
            _Item = sourceFileItem;
        }
        public string FullPath { get { return _Item._DirectReference?.Key; } }
        public string RawPath { get { return _Item._DirectReference?.RawReference; } }
    }


    /// <summary>
    /// The property page exposes the entry's Key as FullPath and its RawReference as RawPath.
    /// </summary>
    public override BrowseNode CreateProperties() => new PropertyBag(new BrowseObject(this), Label, "CMake Reference");

    /// <summary>
    /// Removal is handled by Delete; renaming is disabled by CanRename and Rename.
    /// </summary>
    public virtual DeleteFlags GetSupportedDeleteFlags() => DeleteFlags.RemoveFromProject;

    public string GetEditLabel() => null;

    public bool CanRename() => false;

    /// <summary>
    /// Accepts only a ReferenceEntry with the same Key as the current one, adopts it and returns
    /// true; any other tag returns false and leaves the node unchanged.
    /// </summary>
    public override bool UpdateFilter(object tag)
    {

        if (tag is ProjectModel2.ReferenceEntry reference)
        {
            if (reference.Key == _DirectReference?.Key)
            {
                // Test-framework targets get the unit-test icon, and their label comes from
                // ComposeKey over the CMake cache, the target's raw name and
                // "TEST_FRAMEWORK_NAME"; with no cache the label becomes null.
                if(CMakeProject.IsTestFrameworkTarget(reference.Target))
                {
                    IconIndex = CMakeImageIndex.UnitTest;
                    IArtifactSource cache = project.CMakeCache;
                    this.ShortName = cache == null ? null : KeyNameExtensions.ComposeKey(cache, reference.Target.RawModel.name, "TEST_FRAMEWORK_NAME");
                }
                else
                {
                    IconIndex = CMakeImageIndex.Reference;
                    this.ShortName = reference.TargetName;
                }
                _DirectReference = reference;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Finds the target_link_libraries entry naming this target, asks the user, then edits that
    /// entry and the owner's change state and schedules a reload.
    /// </summary>
    public void Delete(bool allowParentShift)
    {
        ProjectModel2.ReferenceEntry direct = _DirectReference;
        // Throws before any edit when the reference never resolved to a target.
        if (direct.Target == null)
            throw new Exception("Could not locate a target corresponding to " + direct.Key);
        CMakeEditManager.BuildTargetInfo2 parent = project.EditManager.GetReferencedProperties(direct.Owner);
        string targetName = direct.Target.RawModel.name;
        // Searches every entry of every property group of the owner; a null Properties gives null
        // here and leads to the fallback and then the exception below.
        var linkLibrariesStatement = parent.Properties?.SelectMany(v => v.Entries).FirstOrDefault(v => v.Label2 == targetName);

        if (linkLibrariesStatement == null)
        {
            // Fallback: the statement may name the target as the CMake file defines it rather than
            // by its raw model name.
            var definedInFile = project.EditManager.GetTargetName(direct.Target);
            linkLibrariesStatement = parent.Properties?.SelectMany(v => v.Entries).FirstOrDefault(v => v.Label2 == definedInFile);
        }

        if (linkLibrariesStatement == null)
            throw new Exception("Unable to locate a direct reference to " + direct.TargetName + " among target_link_libraries() statements for " + direct.Owner.RawModel.name);

        // Answering no leaves the project untouched.
        if (Dialogs2.AskYesNo("Remove reference to " + direct.TargetName + "?"))
        {
            // Clearing Label2 changes the statement itself, while the target state below records
            // the removed reference name and path.
            linkLibrariesStatement.Label2 = null;
            var editedCMakeFile = project.EditManager.GetTargetState(direct.Owner);
            if (editedCMakeFile == null)
                throw new Exception("Could not locate changes collection for target");
            editedCMakeFile.References.Remove(direct.TargetName);
            editedCMakeFile.RemovedReferencePaths.Add(direct.Target.FullPath);

            // The reload rebuilds the tree, and this node, from the edited project.
            project.ScheduleReload(false);
        }
    }

    /// <summary>
    /// Never called in practice, because CanRename returns false.
    /// </summary>
    public void Rename(string newPath)
    {
        throw new NotSupportedException();
    }

    public void OnSavedAs(string newPath)
    {
    }
}

internal class ProjectItem2 : FileItemBase, ISymbolMapper
{
    private bool _IsFailed;
    private UsageKind _UsedAPI;

    /// <summary>
    /// The setter also sets the icon and label: for a Path2.Path of "C:\p\demo.vgdbcmake", true
    /// gives "C:\p\demo.vgdbcmake (failed)" and false gives "demo".
    /// </summary>
    public bool IsFailed
    {
        get
        {
            return _IsFailed;
        }
        set 
        {
            IconIndex = value ? CMakeImageIndex.CMakeError : CMakeImageIndex.CMake;
            ShortName = value ? (Path2.Path + " (failed)") : Path.GetFileNameWithoutExtension(Path2.Path);
            _IsFailed = value;
        }
    }

    public UsageKind Usage
    {
        get
        {
            return _UsedAPI;
        }
        private set
        {
            _UsedAPI = value;
        }
    }

    public ProjectItem2(CMakeProject hostingProject, ProjectModel2 tag) : base(hostingProject, true)
    {
        // Must be set before IsFailed below, whose setter reads Path2.Path.
        Path2 = new BrowseSettings(hostingProject.ProjectFilePath, hostingProject.ProjectFilePath, false);
        Style = DefaultFolderKind.Project;
        IconIndex = CMakeImageIndex.CMake;
        IsFailed = false;
        // Replaced by a new handler on each successful UpdateFilter.
        Commands = CreateCommandHandler(hostingProject);
        UpdateFilter(tag);
    }

    public class BrowseObject
    {
        private readonly ProjectItem2 _Item;

        public string FullPath
        {
            get
            {
                return _Item.project.ProjectFilePath;
            }
        }

        [FormattingException("Code Model API", null)]
        public UsageKind UsedAPI
        {
            get
            {
                return _Item.Usage;
            }
        }

        public IValueEditor StartupTarget
        {
            get
            {
                return _Item.project.StartupTargetEditor;
            }
        }

        public BrowseObject(ProjectItem2 rootCodeModelItem)
        {
            _Item = rootCodeModelItem;
        }
    }

    /// <summary>
    /// Depth-first: each settings folder becomes an object with its parent, is added to the output
    /// list and maps each path in its Contents to itself, and its Subfolders fill the new object's
    /// SubfolderObjects. A path listed in two folders maps to the one visited last.
    /// </summary>
    private static void CreateVirtualFolders(List<VirtualProjectItemFolder> virtualFolders, ICollection<VirtualFolderObject> output, VirtualFolderObject parentFolder, Dictionary<string, VirtualFolderObject> virtualFolderMap)
    {
        foreach (var folder in virtualFolders.EnsureNotNull())
        {
            VirtualFolderObject newFolder = new VirtualFolderObject(folder, parentFolder);
            output.Add(newFolder);
            foreach(var path in folder.Contents)
                virtualFolderMap[path] = newFolder;
            CreateVirtualFolders(folder.Subfolders, newFolder.SubfolderObjects, newFolder, virtualFolderMap);
        }
    }

    /// <summary>
    /// Rebuilds the children from a ProjectModel2: virtual folders, the FilterTargets hook, then
    /// targets or configurations, then extra sections.
    /// </summary>
    public override bool UpdateFilter(object tag)
    {
        var data = tag as ProjectModel2;
        if (data == null)
            return false;

        // Usage is stored even when the update then stops for lack of configurations.
        Usage = data.Status;
        // With no configurations the method returns false and the existing children stay.
        if (data.Projects.Length == 0)
            return false;

        List<VirtualFolderObject> virtualFolders = new List<VirtualFolderObject>();
        // Stays null when no virtual folders are configured, and is passed to FilterTargets that
        // way.
        Dictionary<string, VirtualFolderObject> virtualFolderMap = null;
        if ((project.ProjectModeSettings.VirtualFolders?.Count ?? 0) > 0)
        {
            virtualFolderMap = new Dictionary<string, VirtualFolderObject>();
            CreateVirtualFolders(project.ProjectModeSettings.VirtualFolders, virtualFolders, null, virtualFolderMap);

            //Also apply folders to targets
            foreach(ProjectModel2.ProjectTarget target in data.Targets)
            {
                // A target is attached to the folder that lists its UniqueID; every other target
                // has its folder reset to null, so an earlier assignment does not persist.
                if(virtualFolderMap.TryGetValue(target.UniqueID, out var folder))
                {
                    folder.MatchedItems.Add(target);
                    target.VirtualFolder = folder;
                }
                else
                    target.VirtualFolder = null;
            }
        }

        ProjectModel2.CMakeConfig[] configs = data.Projects;
        // Virtual folder nodes come first among the children.
        List<IIdentifiable> nodes = virtualFolders.Cast<IIdentifiable>().ToList();
        virtualFolders = null;

        // A hook that may add nodes or replace the configuration array; the base version does
        // nothing.
        FilterTargets(nodes, data, virtualFolderMap, ref configs);

        IEnumerable<IIdentifiable> tail;
        // One configuration: its visible targets appear directly under the root, grouped by path
        // relative to its source directory when GroupTargetsByPaths is set. Two or more: each
        // configuration becomes its own child node.
        if (configs.Length == 1)
        {
            // Artifact directories are assigned before the targets are listed, only on this
            // single-configuration path.
            configs[0].AssignArtifactDirectories();
            tail = GetFilteredItems(project.ProjectItemSettings.GroupTargetsByPaths, configs[0].SourceDirectory, configs[0].VisibleTargets, null, null);
        }
        else
            tail = configs;

        // Final child order: virtual folders, then targets or configurations, then the project's
        // extra sections.
        UpdateChildrenRecursively2(nodes.Cast<IIdentifiable>().Concat(tail).Concat(project.GetExtraProjectSections()));
        Commands = CreateCommandHandler(project);

        return true;
    }

    protected virtual CommandHandlerBase CreateCommandHandler(CMakeProject hostingProject)
    {
        return new CommandHandlerBase(hostingProject);
    }

    /// <summary>
    /// Called between building the virtual folders and choosing the configuration layout.
    /// </summary>
    protected virtual void FilterTargets(List<IIdentifiable> nodes, ProjectModel2 data, Dictionary<string, VirtualFolderObject> virtualFolderMap, ref ProjectModel2.CMakeConfig[] configs)
    {
    }

    public override BrowseNode CreateProperties() => new PropertyBag(new BrowseObject(this), Label, "CMake Project") { Pages = project.GetSolutionExplorerItems() };

    /// <summary>
    /// Offers Control only when at least one item is dragged and every dragged item's Data is an
    /// IFolderItem; otherwise None.
    /// </summary>
    public ModifierKeys2 SelectSymbols(IEnumerable<DragItem> items)
    {
        if (items.FirstOrDefault() != null)
        {
            if (items.Select(v => v.Data).OfType<IFolderItem>().Count() == items.Count())
                return ModifierKeys2.Control;
        }

        return ModifierKeys2.None;
    }

    /// <summary>
    /// Dropping onto the root removes each dragged folder from the virtual folder settings, saves,
    /// and reloads; if a CMakeTargetItem was among the items, its source file is then shown.
    /// </summary>
    public void MapSymbols(IEnumerable<DragItem> items, ModifierKeys2 modifiers)
    {
        foreach (var subfolder in items.Select(v => v.Data).OfType<IFolderItem>())
            SourceFilterFolder.RemoveFromFolders(subfolder, project.ProjectModeSettings.VirtualFolders);
        project.SaveSettings();
        project.ScheduleReload(false);

        CMakeTargetItem targetItem = items.OfType<CMakeTargetItem>().FirstOrDefault();
        if (targetItem != null)
            project.ShowSourceFile(targetItem.Path2, false);
    }

    /// <summary>
    /// Project-level command handler with no path of its own (a default BrowseSettings).
    /// </summary>
    protected class CommandHandlerBase : ProjectItemCreator, DynamicCommandProvider, ICommandHandler
    {
        public CommandHandlerBase(CMakeProject hostingProject) : base(hostingProject, default(BrowseSettings))
        {
        }

        public override object CommandGroupId => null;

        /// <summary>
        /// After a CommandId case runs, control still reaches the base ExecuteCommand call; only
        /// StartDebugging returns early.
        /// </summary>
        public override void ExecuteCommand(ICommandSource args, object command)
        {
            if (command is CommandId id)
            {
                switch (id)
                {
                    case CommandId.ReloadCMakeProject:
                        Project.Reconfigure(ReloadMode.ReloadModeDefault);
                        break;
                    case CommandId.CleanAndReconfigureCMake:
                        Project.Reconfigure(ReloadMode.ReloadModeClean);
                        break;
                    case CommandId.LaunchCMakeDebugger:
                    case CommandId.CleanAndLaunchCMakeDebugger:
                        // The flag is true only for the clean-and-launch variant.
                        Project.StartDebugSession(id == CommandId.CleanAndLaunchCMakeDebugger, null);
                        break;
                    case CommandId.InstallAllTargets:
                        Project.BuildTarget(null, VisualGDB.ProjectEngine.VirtualProjectBuildType.Build, true, false);
                        break;
                    case CommandId.CancelCMakeInitialization:
                        Project.Stop();
                        break;
                    case CommandId.AddVirtualTargetFolder:
                        Project.ProjectModeSettings.VirtualFolders.Add(new VirtualProjectItemFolder { Name = "New Virtual Folder" });
                        Project.SaveSettings();
                        Project.ScheduleReload(false);
                        Project.ShowSourceFile(new BrowseSettings("vfolder://New Virtual Folder"), true);
                        break;
                    case CommandId.ReferenceCMakeFolder:
                        Project.EditManager.AddReferenceToCMakeDirectory(null);
                        break;
                    case CommandId.AddModuleDirectory:
                    case CommandId.AddPrefixDirectory:
                        Project.AddReferenceDirectory(id);
                        break;
                    case CommandId.AddDebugOnlyTarget:
                        Project.SelectDebugExecutable();
                        break;
                }
            }

            if (command is ContextCommandId selection && selection == ContextCommandId.StartDebugging)
            {
                Project.LaunchDebugSession(Project.ActiveConfiguration, false, false, null);
                return;
            }

            base.ExecuteCommand(args, command);
        }

        /// <summary>
        /// Only the AddCustomShortcuts context yields debugger setups; any other context yields
        /// null.
        /// </summary>
        public DynamicCommandItem[] GetCommands(object context)
        {
            if (context is ContextKind kind && kind == ContextKind.AddCustomShortcuts)
                return Project.CreateDebuggerSetups(null);
            return null;
        }

        /// <summary>
        /// Reload and CMake debugging are enabled while not loading, clean-and-reconfigure only
        /// after a failure, cancel only while loading, and install only once loaded; the folder,
        /// reference and debug-target commands are always enabled. Anything else goes to the base.
        /// </summary>
        public override bool? QueryCommandState(object command)
        {
            if (command is CommandId id)
            {
                switch (id)
                {
                    case CommandId.ReloadCMakeProject:
                    case CommandId.LaunchCMakeDebugger:
                    case CommandId.CleanAndLaunchCMakeDebugger:
                        return Project.LoadState.Mode != NodeMode.Loading;
                    case CommandId.CleanAndReconfigureCMake:
                        return Project.LoadState.Mode == NodeMode.Failed;
                    case CommandId.CancelCMakeInitialization:
                        return Project.LoadState.Mode == NodeMode.Loading;
                    case CommandId.AddVirtualTargetFolder:
                    case CommandId.ReferenceCMakeFolder:
                    case CommandId.AddModuleDirectory:
                    case CommandId.AddPrefixDirectory:
                    case CommandId.AddDebugOnlyTarget:
                        return true;
                    case CommandId.InstallAllTargets:
                        return Project.LoadState.Mode == NodeMode.Loaded;
                }
            }

            if (command is ContextCommandId selection && selection == ContextCommandId.StartDebugging)
                return true;

            return base.QueryCommandState(command);
        }
    }
}
