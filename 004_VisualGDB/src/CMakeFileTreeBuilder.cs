/*
 * Builds the solution-tree nodes for a CMake project that are not plain source files: output files
 * of a target, the "Additional Outputs" and "References" folders, folders that take added or new
 * files, and the "CMake Files" folder. Each folder type gets its display name from GetItemName and
 * its children from GetChildren. Those children are backend objects, which the tree turns into
 * nodes later, for example through ProjectItemFactory. Folders that handle commands set Commands
 * to themselves. Their QueryCommandState returns true for the commands they run and null for all
 * others. UpdateFilter decides whether an existing node can be kept for a new backend object or
 * must be replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Services;
using static VisualGDB.Core.CMakeClient.CMakeFileAPIModel.Files;
using GardaTec.Dialogs;
using VisualGDB.CMakeClient;
using VisualGDB.Common_GUI.WPF;
using FileNode = SourceNodeBase<CMakeProject, VisualGDB.CMakeClient.CMakeImageIndex, ProjectModel2.ProjectTarget>.FileNode;

/// <summary>
/// Leaf node for one extra output file of a target. It is not expandable, and its identity is the
/// output's file path.
/// </summary>
class OutputFileItem : FileItemBase
{
    ProjectModel2.OutputFile SourceFile;

    public OutputFileItem(CMakeProject builder, ProjectModel2.OutputFile backendObject) : base(builder, false)
    {
        Style = DefaultFolderKind.Generated;
        IconIndex = CMakeImageIndex.File_Gear;
        // File may be null, so a null path can reach GetBrowseSettings.
        Path2 = builder.GetBrowseSettings(backendObject.File?.Path);
        SourceFile = backendObject;
        UpdateFilter(backendObject);
    }

    /// <summary>
    /// Keeps this node only for an OutputFile with the same path as the one it was built from. Two
    /// outputs with no File both give null paths, so they count as equal.
    /// </summary>
    public override bool UpdateFilter(object backendObject)
    {
        ProjectModel2.OutputFile output = backendObject as ProjectModel2.OutputFile;
        if (output == null)
            return false;
        if (output.File?.Path != SourceFile.File?.Path)
            return false;
        return true;
    }

    public override BrowseNode CreateProperties()
    {
        // The property view reads from BrowseObject, so FullPath is the only value it shows for
        // this node.
        return new PropertyBag(new BrowseObject(this), Label, "Additional Output");
    }

    public class BrowseObject
    {
        OutputFileItem _Item;

        public BrowseObject(OutputFileItem sourceFileItem)
        {
            _Item = sourceFileItem;
        }

        /// <summary>
        /// Null when the output has no file.
        /// </summary>
        public string FullPath => _Item.SourceFile?.File?.Path;
    }
}

class OutputsFolderItem : FolderItemBase<ProjectModel2.OutputList>
{
    public OutputsFolderItem(CMakeProject builder, ProjectModel2.OutputList e) : base(builder, "Additional Outputs", CMakeImageIndex.Folder_Output_Closed, CMakeImageIndex.Folder_Output_Open, e)
    {
        Path2 = new BrowseSettings("cmake://" + e.Target?.FullPath + "/outputs");
    }

    protected override string GetItemName(ProjectModel2.OutputList cfg) => cfg.Target?.RawModel.name;

    /// <summary>
    /// Outputs with MatchesName set are left out of the folder.
    /// </summary>
    protected override IEnumerable<IIdentifiable> GetChildren(ProjectModel2.OutputList cfg)
        => cfg.Outputs.Where(x => !x.MatchesName).Cast<IIdentifiable>();
}

class ReferencesFolderItem : FolderItemBase<ProjectModel2.CMakeSource>, ICommandHandler
{
    public ReferencesFolderItem(CMakeProject builder, ProjectModel2.CMakeSource e)
        : base(builder, "References", CMakeImageIndex.Reference, CMakeImageIndex.Reference, e)
    {
        Path2 = new BrowseSettings("cmake://" + e.Owner?.FullPath + "/references");
        Commands = this;
    }

    public object CommandGroupId => CommandId.ReferencesMenu;

    public void ExecuteCommand(ICommandSource args, object commandID)
    {
        // Only AddReference is handled here; QueryCommandState answers null for everything else so
        // other handlers can decide.
        if (commandID is CommandId cmd && cmd == CommandId.AddReference)
        {
            // Opens reference management for the owning target. Changes show up through
            // GetChildren, which reads the edit manager's pending state.
            project.EditManager.ManageTargetReferences(UnderlyingObject.Owner);
            return;
        }
    }

    public bool? QueryCommandState(object commandID)
    {
        if (commandID is CommandId cmd && cmd == CommandId.AddReference)
            return true;
        return null;
    }

    protected override string GetItemName(ProjectModel2.CMakeSource cfg) => cfg.Owner?.RawModel.name;

    protected override IEnumerable<IIdentifiable> GetChildren(ProjectModel2.CMakeSource cfg)
    {
        // Pending reference edits for the target, or null when there are none.
        var overrides = project.EditManager.GetTargetState(cfg.Owner);
        IEnumerable<IIdentifiable> result;
        // Without overrides the dependency list is used as is and may be null. Otherwise removed
        // keys are dropped and added references are appended. For example, dependencies A, B and
        // C, removed {B} and added D give A, C, D.
        if (overrides == null)
            result = cfg?.Dependencies?.ToArray();
        else
            result = (cfg?.Dependencies).EnsureNotNull().Where(x => !overrides.RemovedReferencePaths.Contains(x.Key)).Concat(overrides.References.Values).ToArray();

        // Hook for subclasses to trim or replace the list. The base version leaves it unchanged.
        FilterChildren(ref result);
        return result;
    }

    protected virtual void FilterChildren(ref IEnumerable<IIdentifiable> items)
    {
    }
}

/// <summary>
/// Folder of one item kind that can add existing files or create new ones from templates. It also
/// serves as the callback object for the new-item window.
/// </summary>
class AddItemsFolderItem : FolderItemBase<ItemFolder>, ICommandHandler, IFolderActions, AddNewProjectItemWindow.INewProjectWindowItemCallbacks
{
    public object CommandGroupId => null;

    public AddItemsFolderItem(CMakeProject builder, ItemFolder folder)
        : base(builder, folder.Name, CMakeImageIndex.Folder_Filter_Closed, CMakeImageIndex.Folder_Filter_Open, folder)
    {
        // The node is its own parent and command handler, so add commands reach ExecuteCommand
        // below.
        Parent = this;
        Commands = this;
        Path2 = new BrowseSettings(folder.UniqueID);
    }

    /// <summary>
    /// The label shown comes from the current configuration node. UpdateFilter separately sets
    /// ShortName from the folder's Name.
    /// </summary>
    protected override string GetItemName(ItemFolder cfg) => project.CurrentConfigurationNode?.Label;

    /// <summary>
    /// Each item becomes a FileNode tagged with the folder's ItemKind, so all children share one
    /// kind.
    /// </summary>
    protected override IEnumerable<IIdentifiable> GetChildren(ItemFolder cfg)
        => cfg.GetItems().Select(x => new FileNode(x, cfg, Permissions.None) { kind = cfg.ItemKind }).ToArray();

    public bool? QueryCommandState(object commandID)
    {
        if (commandID is CommandGroup cmd && (cmd == CommandGroup.AddExistingItem || cmd == CommandGroup.AddNewItem))
            return true;
        return null;
    }

    public void ExecuteCommand(ICommandSource args, object commandID)
    {
        if (commandID is CommandGroup cmd)
        {
            switch (cmd)
            {
                case CommandGroup.AddExistingItem:
                    var filter = UnderlyingObject.FileFilter;
                    // The dialog opens in the project file's directory. A null result means
                    // nothing was picked.
                    string[] files = AppHost.GUIService.CommonDialogs.ShowMultiFileDialog(new MultiFileBrowseRequest(filter.Title, filter.Filter, Path.GetDirectoryName(project.ProjectFilePath)));
                    if (files != null)
                        AddFiles(files);
                    return;
                case CommandGroup.AddNewItem:
                    // Passing this as callbacks lets the window call FileExists, GetUniqueItemName
                    // and BrowseForFolder below.
                    CreateNewItem(AddNewProjectItemWindow.Run(AppHost.GUIService, UnderlyingObject.ItemTemplates, Path.GetDirectoryName(project.ProjectFilePath), this, null));
                    return;
            }
        }
    }

    void AddFiles(string[] files)
    {
        UnderlyingObject.AddFiles(files);
        // Re-runs UpdateFilter after the folder changes, so the name and the Changed subscription
        // stay current.
        UpdateFilter(UnderlyingObject);
    }

    /// <summary>
    /// The handler is detached first, so repeated calls never attach OnFolderChanged twice. If the
    /// folder's UniqueID changed, the method returns false with the handler left off and the node
    /// is meant to be replaced. A first call, where oldID is null, is always accepted.
    /// </summary>
    public override bool UpdateFilter(object backendObject)
    {
        if (UnderlyingObject != null)
            UnderlyingObject.Changed -= OnFolderChanged;

        string oldID = UnderlyingObject?.UniqueID;
        if (!base.UpdateFilter(backendObject))
            return false;
        if (oldID != UnderlyingObject?.UniqueID && oldID != null)
            return false;

        ShortName = UnderlyingObject?.Name;
        if (UnderlyingObject != null)
            UnderlyingObject.Changed += OnFolderChanged;
        return true;
    }

    void OnFolderChanged(object sender, FolderChangedEventArgs e)
    {
        // Ignores events from a folder this node no longer wraps.
        if (sender == UnderlyingObject)
            UpdateFilter(UnderlyingObject);
    }

    void CreateNewItem(AddNewProjectItemWindow.RunResult result)
    {
        // Steps run in order: create the directory, write the template text (empty when Contents
        // is null), register the file, then open it in the active session.
        string fullPath = Path.Combine(result.Location, result.FinalName);
        // Only FileTemplate tags are accepted; any other tag throws.
        FileTemplate template = result.Item?.Tag as FileTemplate ?? throw new Exception("Unexpected template tag");
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
        File.WriteAllText(fullPath, template.Contents ?? "");
        AddFiles(new string[] { fullPath });
        AppHost.ActionRunner.ActiveSession?.OpenSolutionRelativePath(fullPath, -1, -1, CsvOpenMode.Default);
    }

    public bool FileExists(string path)
    {
        // The path is resolved through the folder's PathResolver before the disk check.
        return File.Exists(UnderlyingObject.PathResolver.CreateEntry(path).FullPath);
    }

    public string GetUniqueItemName(string directory, string name)
    {
        return project.GetUniqueFileName(directory, name, true);
    }

    public string BrowseForFolder(string path)
    {
        return project.BrowseForFolder(new BrowseSettings(path, path, false)).Path;
    }
}

/// <summary>
/// Folder listing the CMake input files of the current configuration. GetChildItems gives the flat
/// list, and GetChildren gives the sorted tree.
/// </summary>
class CMakeFilesFolderItem : FolderItemBase<CMakeListsFile>, IItemProvider
{
    public string FolderPath => "cmake://cmake_files";

    public CMakeFilesFolderItem(CMakeProject builder, CMakeListsFile e) : base(builder, "CMake Files", CMakeImageIndex.Folder_CMake_Closed, CMakeImageIndex.Folder_CMake_Open, e)
    {
        Path2 = new BrowseSettings(FolderPath);
    }

    protected override string GetItemName(CMakeListsFile cfg) => project.CurrentConfigurationNode?.Label;

    FileNode[] GetFileNodes(CMakeListsFile cfg)
    {
        // With no model or root directory there are no children. GetChildren passes this null on.
        if (cfg == null || cfg.RootDirectory == null)
            return null;

        var provider = new FolderInfo(cfg.RootDirectory, project.SourceTreeMode);

        // Inputs are deduplicated and those with isCMake set are dropped. Each path is resolved
        // against the root directory in the project's source-tree mode.
        return DataExtensions.ArraySelect(cfg.Inputs.EnsureNotNull().Distinct().Where(x => !x.isCMake),
            x => new FileNode(provider.CreateEntry(x.path), UnderlyingObject, Permissions.None) { kind = CMakeImageIndex.File_CMake });
    }

    protected override IEnumerable<IIdentifiable> GetChildren(CMakeListsFile cfg)
    {
        var nodes = GetFileNodes(cfg);
        if (nodes == null)
            return null;

        // Arranges the flat file nodes into sorted subfolders according to the project's
        // SourceTreeOptions.
        return SourceNodeBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.CreateNodesSorted(nodes, null, project.SourceTreeOptions, null, this);
    }

    /// <summary>
    /// Unsorted flat list for IItemProvider callers, built from the current underlying object.
    /// </summary>
    public FileNode[] GetChildItems()
    {
        return GetFileNodes(UnderlyingObject);
    }
}
