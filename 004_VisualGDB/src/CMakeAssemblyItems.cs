/*
 * Builds the nodes that show a CMake project's non-source items in a project tree: targets,
 * subtrees, references, additional outputs, natvis files, CMake input files, resource directories
 * and packages still loading. Group nodes wrap one model object as Item and expose its children
 * through GetChildren as model objects of the kinds ItemFactory.CreateItem maps to nodes. Matches
 * compares a node with a new model object by path or name. Edits go through the project: natvis
 * list changes call Project.SetExtraFiles, resource directory changes revalidate target
 * assignments and schedule a reload, and reference removals are recorded in Project.EditManager's
 * edit state before a reload is scheduled.
 */
using VisualGDB.CMakeClient;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using ProjectNode = ProjectNodeBase<CMakeProject, VisualGDB.CMakeClient.CMakeImageIndex, ProjectModel2.ProjectTarget>;
using ProjectBackendObject = VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder.BackendObject<CMakeProject, VisualGDB.CMakeClient.CMakeImageIndex, ProjectModel2.ProjectTarget>;

/// <summary>
/// Base for leaf-style nodes; every node here passes the project's SourceFileSettings, and leaf
/// subclasses pass false for expandable.
/// </summary>
abstract class ProjectItemBase : ProjectNodeBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>
{
    protected ProjectItemBase(CMakeProject project, bool expandable = true) : base(project, project.SourceFileSettings, expandable)
    {
    }
}

/// <summary>
/// Base for group nodes built around one underlying model object (Item), whose caption and children
/// come from the GetCaption and GetChildren overrides.
/// </summary>
abstract class GroupItemBase<_UnderlyingType> : ItemBase<_UnderlyingType, CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget> where _UnderlyingType : class
{
    protected GroupItemBase(CMakeProject project, string caption, CMakeImageIndex closedIcon, CMakeImageIndex openIcon, _UnderlyingType item)
        : base(project, caption, closedIcon, openIcon, project.SourceFileSettings, item, false)
    {
    }
}

/// <summary>
/// Read-only leaf for one additional output file of a target, identified by the file's full path.
/// </summary>
class AdditionalOutputItem : ProjectItemBase
{
    private readonly ProjectModel2.OutputFile _Output;

    public AdditionalOutputItem(CMakeProject project, ProjectModel2.OutputFile output) : base(project, false)
    {
        State = ItemStates.ReadOnly;
        Icon = CMakeImageIndex.File_Gear;
        // When the output has no File, the ?. passes null as the path.
        ItemUri = project.MakeItemUri(output.File?.FullPath);
        _Output = output;
        Matches(output);
    }

    /// <summary>
    /// Matches only another OutputFile with the same full path; two outputs that both lack a File
    /// also match, because null equals null.
    /// </summary>
    public override bool Matches(object newItem)
    {
        var output = newItem as ProjectModel2.OutputFile;
        if (output == null)
            return false;

        if (output.File?.FullPath != _Output.File?.FullPath)
            return false;

        return true;
    }

    /// <summary>
    /// Shows the output's full path in the property panel under the "Additional Output" heading.
    /// </summary>
    public override BrowseObjectProvider CreateProperties() => new PropertyContainer(new BrowseObject(this), PropertyHost, "Additional Output");

    public class BrowseObject
    {
        private readonly AdditionalOutputItem _Item;

        public BrowseObject(AdditionalOutputItem sourceFileItem)
        {
            _Item = sourceFileItem;
        }

        public string FullPath => _Item._Output?.File?.FullPath;
    }
}

class AdditionalOutputsGroup : GroupItemBase<ProjectModel2.OutputList>
{
    /// <summary>
    /// Groups the additional outputs of one target.
    /// </summary>
    public AdditionalOutputsGroup(CMakeProject p, ProjectModel2.OutputList item) : base(p, "Additional Outputs", CMakeImageIndex.Folder_Output_Closed, CMakeImageIndex.Folder_Output_Open, item)
    {
        ItemUri = new BrowseSettings("cmake://" + item.Target?.Id + "/outputs");
    }

    protected override string GetCaption(ProjectModel2.OutputList folder) => folder.Target?.Info.name;

    protected override IEnumerable<IRequestTarget> GetChildren(ProjectModel2.OutputList folder)
    {
        // Hidden outputs are left out; Outputs must be non-null here.
        return folder.Outputs.Where(f => !f.IsHidden).Cast<IRequestTarget>();
    }
}

/// <summary>
/// Lists a target's references with pending edits applied, and handles the command that opens the
/// reference editor.
/// </summary>
class ReferencesGroup : GroupItemBase<ProjectModel2.CMakeSource>, CommandTarget
{
    public ReferencesGroup(CMakeProject p, ProjectModel2.CMakeSource folder) : base(p, "References", CMakeImageIndex.Reference, CMakeImageIndex.Reference, folder)
    {
        ItemUri = new BrowseSettings("cmake://" + folder.Target?.Id + "/references");
        // The node is its own command handler, so ExecuteCommand and QueryStatus below receive its
        // commands.
        CommandHandler = this;
    }

    public object SelectionKey => CommandId.ReferencesNode;

    public void ExecuteCommand(ICommandSource context, object param)
    {
        if (param is CommandId param2)
            if (param2 == CommandId.EditReferences)
                Project.EditManager.EditTargetReferences(Item.Target);
    }

    /// <summary>
    /// Returns true only for EditReferences and null, not false, for any other command.
    /// </summary>
    public bool? QueryStatus(object command)
    {
        if (command is CommandId cmd)
            if (cmd == CommandId.EditReferences)
                return true;

        return null;
    }

    protected override string GetCaption(ProjectModel2.CMakeSource folder) => folder.Target?.Info.name;

    /// <summary>
    /// Without an edit state for the target, the raw reference list is returned. With one,
    /// references whose FullPath is in RemovedReferences are dropped and AddedReferences values
    /// appended; e.g. A and B with B's path removed and C added gives A, C.
    /// </summary>
    protected override IEnumerable<IRequestTarget> GetChildren(ProjectModel2.CMakeSource folder)
    {
        var state = Project.EditManager.GetEditState(folder.Target);
        if (state == null)
        {
            if (folder == null)
                return null;

            return folder.References?.ToArray();
        }

        return (folder?.References).EnsureNotNull().Where(r => !state.RemovedReferences.Contains(r.FullPath)).Concat(state.AddedReferences.Values).ToArray();
    }
}

/// <summary>
/// Edits the list of natvis file paths (Item.Files), stored relative to the project file's
/// directory; each add, remove or rename pushes the list back with Project.SetExtraFiles.
/// </summary>
class NatvisFilesGroup : GroupItemBase<CMakeProject.SettingsFileSource>, CommandTarget, IFileListEditor, VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.INewProjectWindowItemCallbacks, IItemDropTarget
{
    public object SelectionKey => null;

    public NatvisFilesGroup(CMakeProject p, CMakeProject.SettingsFileSource folder) : base(p, "Natvis Files", CMakeImageIndex.Folder_Filter_Closed, CMakeImageIndex.Folder_Filter_Open, folder)
    {
        EditHandler = this;
        CommandHandler = this;
        ItemUri = new BrowseSettings("cmake://natvis_files");
    }

    /// <summary>
    /// Caption comes from the project's display settings and is null when there are none.
    /// </summary>
    protected override string GetCaption(CMakeProject.SettingsFileSource folder) => Project.DisplaySettings?.GroupCaption;

    protected override IEnumerable<IRequestTarget> GetChildren(CMakeProject.SettingsFileSource folder) => folder.CreateItems(this).ToArray();

    /// <summary>
    /// Enables adding new and existing items; other commands get null.
    /// </summary>
    public bool? QueryStatus(object command)
    {
        if (command is FolderCommand cmd)
            if (cmd == FolderCommand.AddNewItem || cmd == FolderCommand.AddExistingItem)
                return true;

        return null;
    }

    public void ExecuteCommand(ICommandSource context, object param)
    {
        if (!(param is FolderCommand command))
            return;

        switch (command)
        {
            case FolderCommand.AddNewItem:
                // Offers one template, "natvis.natvis", in the project file's directory, and hands
                // the window's result to AddProjectItem.
                AddProjectItem(VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.Run(new[] { new VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.Item { Name = "Debugger Visualization File", FileNameBase = "natvis.natvis", Type = VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.ItemType.GenericFile } }, Path.GetDirectoryName(((CMakeProjectModel)Project).ProjectFile), this));
                break;

            case FolderCommand.AddExistingItem:
                // Multi-select file dialog limited to *.natvis, opened in the project file's
                // directory.
                var r = new Microsoft.Win32.OpenFileDialog() { Filter = "Natvis files (*.natvis)|*.natvis", InitialDirectory = Path.GetDirectoryName(((CMakeProjectModel)Project).ProjectFile), Title = "Add Natvis files", Multiselect = true };
                // ShowDialog returns bool?, so only a confirmed dialog adds files.
                if (r.ShowDialog() == true)
                    AddFiles(r.FileNames);
                break;
        }
    }

    /// <summary>
    /// Each path is made relative to the project directory, and paths already in the list are
    /// skipped so an entry is not added twice.
    /// </summary>
    private void AddFiles(string[] fileNames)
    {
        var projDir = Path.GetDirectoryName(((CMakeProjectModel)Project).ProjectFile);
        Item.Files.AddRange(fileNames.Select(f => RelativePathHelper.GetRelativePath(projDir, f, false)).Where(f => !Item.Files.Contains(f)));

        Project.SetExtraFiles(Item);
        Matches(Item);
    }

    /// <summary>
    /// Writes an empty AutoVisualizer document at the chosen location, replacing any file already
    /// there, then registers its path through AddFiles so it is stored relative.
    /// </summary>
    private void AddProjectItem(VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.RunResult result)
    {
        var path = Path.Combine(result.Location, result.FinalName);

        File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<AutoVisualizer xmlns=\"http://schemas.microsoft.com/vstudio/debugger/natvis/2010\">\n</AutoVisualizer>");

        AddFiles(new[] { path });
    }

    /// <summary>
    /// Removes every entry equal to the node's path under the invariant culture, which is
    /// case-sensitive; the project is updated only when at least one entry went.
    /// </summary>
    public void RemoveItem(ProjectNode.FileNode item)
    {
        if (Item.Files.RemoveAll(f => StringComparer.InvariantCulture.Compare(f, item.Path) == 0) > 0)
        {
            Project.SetExtraFiles(Item);
            Matches(Item);
        }
    }

    /// <summary>
    /// newPath is taken as a new leaf name: only the last path segment of the first matching entry
    /// is replaced. E.g. "vis\a.natvis" renamed to "b.natvis" becomes "vis\b.natvis", and
    /// "a.natvis" becomes "b.natvis". The result holds both paths resolved against BaseDirectory
    /// and normalized, or a default result when no entry matches.
    /// </summary>
    public ProjectItemResult RenameItem(ProjectNode.FileNode item, string newPath)
    {
        for (int i = 0; i < Item.Files.Count; i++)
        {
            if (StringComparer.InvariantCulture.Compare(Item.Files[i], item.Path) == 0)
            {
                var old = Item.Files[i];
                var oldLeaf = old;
                // Both separators are searched, so a prefix written with either one is kept.
                var leaf = oldLeaf.LastIndexOfAny(new[] { '\\', '/' });

                if (leaf == -1)
                    oldLeaf = newPath;
                else
                    oldLeaf = oldLeaf.Substring(0, leaf + 1) + newPath;

                Item.Files[i] = oldLeaf;
                // Keeps the tree node's path in step with the stored entry.
                item.SetPath(oldLeaf);

                Project.SetExtraFiles(Item);
                return new ProjectItemResult() { OldPath = BrowseSettings.Normalize(Item.BaseDirectory.Resolve(old)), NewPath = BrowseSettings.Normalize(Item.BaseDirectory.Resolve(oldLeaf)) };
            }
        }

        return default(ProjectItemResult);
    }

    public bool FileExists(string path)
    {
        // Relative paths are resolved against the group's BaseDirectory before the disk check.
        return File.Exists(Item.BaseDirectory.Resolve(path));
    }

    public string GetUniqueItemName(string ext, string comment)
    {
        return Project.GetUniqueFileName(ext, comment, true);
    }

    public string BrowseForFolder(string currentValue)
    {
        // Opens the project's path browser seeded with the current value and returns the chosen
        // path.
        return ((CMakeProjectModel)Project).BrowseForPath(new BrowseSettings(currentValue, currentValue, false)).Path;
    }

    public bool CanAcceptDrop(object file)
    {
        return true;
    }
}

/// <summary>
/// Shows the project's CMake input files whose isCMake flag is false, resolved against the source
/// directory and arranged as a tree.
/// </summary>
class CMakeFilesGroup : GroupItemBase<CMakeFilesList>
{
    public CMakeFilesGroup(CMakeProject p, CMakeFilesList files) : base(p, "CMake Files", CMakeImageIndex.Folder_CMake_Closed, CMakeImageIndex.Folder_CMake_Open, files)
    {
        ItemUri = new BrowseSettings("cmake://cmake_files");
    }

    protected override string GetCaption(CMakeFilesList files) => Project.DisplaySettings?.GroupCaption;

    private ProjectNode.FileNode[] CreateFileItems(CMakeFilesList files)
    {
        // Returns null when there is no file list or source directory, which GetChildren passes on
        // as no children.
        if (files == null || files.SourceDirectory == null)
            return null;

        var makefile = new MakefileItem(files.SourceDirectory, Project.DefaultPathStyle);
        // Each input path is turned into a file reference through a MakefileItem rooted at the
        // source directory, using the project's default path style.
        return files.Inputs.EnsureNotNull().Where(input => !input.isCMake).ArraySelect(input => new ProjectNode.FileNode(makefile.CreateFileReference(input.path), this) { Flags = 22 });
    }

    protected override IEnumerable<IRequestTarget> GetChildren(CMakeFilesList files)
    {
        var items = CreateFileItems(files);
        if (items == null)
            return null;

        // The flat file nodes are arranged into folders using the project's tree options.
        return ProjectNode.BuildTree(items, null, Project.TreeOptions, null);
    }

    public ProjectNode.FileNode[] GetItems() => CreateFileItems(Item);
}

/// <summary>
/// Node for one resource directory attached to a target; its children are the directory's files,
/// and each property edit or delete updates the target-specific settings and schedules a reload.
/// </summary>
class ResourceDirectoryItem : GroupItemBase<ProjectModel2.ResourceDirectory>, EditableNode
{
    public ResourceDirectoryItem(CMakeProject p, ProjectModel2.ResourceDirectory directory) : base(p, directory.Reference?.Name, CMakeImageIndex.Folder_Resource_Closed, CMakeImageIndex.Folder_Resource_Open, directory)
    {
        ItemUri = new BrowseSettings(directory.UniqueID);
    }

    /// <summary>
    /// Besides the base match, the reference name must equal the current caption, so a renamed
    /// directory does not match this node.
    /// </summary>
    public override bool Matches(object newItem)
    {
        var newDescr = newItem as ProjectModel2.ResourceDirectory;
        if (newDescr == null)
            return false;

        if (Caption != newDescr.Reference.Name)
            return false;

        return base.Matches(newItem);
    }

    public VisualGDB.Core.CMakeClient.ResourceDirectoryReference Directory => Item.Reference;

    /// <summary>
    /// Only removal from the project is offered; renaming is refused by CanRename and Rename
    /// throws.
    /// </summary>
    public DeleteFlags GetSupportedDeleteFlags() => DeleteFlags.RemoveFromProject;

    public string GetEditLabel() => null;

    public bool CanRename() => false;

    protected override string GetCaption(ProjectModel2.ResourceDirectory directory) => directory.Reference.Name;

    protected override ItemBase<ProjectModel2.ResourceDirectory, CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.BrowseObject CreateBrowseObject() => new BrowseObject(this);

    private ProjectNode.FileNode[] CreateFileItems(ProjectModel2.ResourceDirectory directory) => directory.Files.Select(CreateFileItem).ToArray();

    protected override IEnumerable<IRequestTarget> GetChildren(ProjectModel2.ResourceDirectory directory)
    {
        var items = CreateFileItems(directory);
        if (items == null)
            return null;

        return ProjectNode.BuildTree(items, null, Project.TreeOptions, null);
    }

    public ProjectNode.FileNode[] GetItems() => CreateFileItems(Item);

    /// <summary>
    /// Looks up the settings by the target's name (or the empty name) and removes this reference
    /// from its resource directory list; nothing happens when that list is null.
    /// </summary>
    public void Delete(bool onlyForCurrentTarget)
    {
        var settings = Project.TargetSpecificSettings.GetOrDefault(CMakeTargetNode.GetTargetNameOrEmpty(Item.Target));
        if (settings.ResourceDirectories != null)
        {
            settings.ResourceDirectories.Remove(Item.Reference);
            RefreshTargetSpecificSettings();
        }
    }

    /// <summary>
    /// Target assignments are revalidated before the reload is scheduled.
    /// </summary>
    private void RefreshTargetSpecificSettings()
    {
        Project.RevalidateTargetAssignments();
        Project.ScheduleReload(true);
    }

    public void Rename(string newName)
    {
        throw new NotSupportedException();
    }

    public void OnSavedAs(string message)
    {
    }

    private ProjectNode.FileNode CreateFileItem(SourceFileItem2 file) => new ProjectNode.FileNode(file, this) { Flags = 15 };

    /// <summary>
    /// Every setter writes straight to the underlying reference and then refreshes, so each single
    /// property change schedules a reload.
    /// </summary>
    public class BrowseObject : ItemBase<ProjectModel2.ResourceDirectory, CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.BrowseObject
    {
        private readonly ResourceDirectoryItem _Item;

        public string Name
        {
            get => _Item.Directory.Name;
            set
            {
                _Item.Directory.Name = value;
                _Item.RefreshTargetSpecificSettings();
            }
        }

        public string RelativePath
        {
            get => _Item.Directory.RelativePath;
            set
            {
                _Item.Directory.RelativePath = value;
                _Item.RefreshTargetSpecificSettings();
            }
        }

        public string FileMasks
        {
            get => _Item.Directory.FileMasks;
            set
            {
                _Item.Directory.FileMasks = value;
                _Item.RefreshTargetSpecificSettings();
            }
        }

        public bool IncludeSubdirectories
        {
            get => _Item.Directory.IncludeSubdirectories;
            set
            {
                _Item.Directory.IncludeSubdirectories = value;
                _Item.RefreshTargetSpecificSettings();
            }
        }

        public BrowseObject(ResourceDirectoryItem item) : base(item)
        {
            _Item = item;
        }
    }
}

/// <summary>
/// Placeholder node shown while a package is pending; e.g. a package named "zlib" appears as "zlib
/// (loading...)".
/// </summary>
class LoadingPackageItem : ProjectItemBase
{
    public LoadingPackageItem(CMakeProject p, PendingPackage item) : base(p, false)
    {
        ItemUri = new BrowseSettings(item.UniqueID);
        Caption = item.Name + " (loading...)";
        Icon = CMakeImageIndex.Package;
    }

    /// <summary>
    /// Matches no object at all, not even the same pending package.
    /// </summary>
    public override bool Matches(object newItem) => false;
}

class VirtualFolderItem : FilteredFolderBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>
{
    public VirtualFolderItem(CMakeProject p, ProjectBackendObject backend, IItemFactory<CMakeProject> factory) : base(p, backend, factory, CMakeImageIndex.Folder_Filter_Closed, CMakeImageIndex.Folder_Filter_Open)
    {
    }

    /// <summary>
    /// Not supported as soon as any selected item is not a file node owned by a target node whose
    /// Model is this folder's target by reference. When the folder has no target, items that are
    /// not such file nodes still pass, because null equals null. An empty selection is supported.
    /// </summary>
    public override SupportStatus ComputeState(IEnumerable<ISelectable> items)
    {
        var target = Backend.Target;
        if (items.FirstOrDefault(i => !ReferenceEquals(((i as ProjectNode.FileNode)?.Owner as CMakeTargetNode)?.Model, target)) != null)
            return SupportStatus.NotSupported;

        return SupportStatus.Supported;
    }
}

class ProjectSubtreeItem : SubtreeItemBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>
{
    public ProjectSubtreeItem(CMakeProject p, ProjectNode.SubtreeEntry entry, ItemFactory factory) : base(p, entry, factory, CMakeImageIndex.Folder_Filter_Closed, CMakeImageIndex.Folder_Filter_Open)
    {
    }

    /// <summary>
    /// With a target, one TargetCommandTarget with no configuration handles both commands and edits
    /// and shares this node's PropertyHost; without one, both handlers are cleared.
    /// </summary>
    protected override void UpdateChild(ProjectNode.SubtreeEntry entry)
    {
        if (entry.Target != null)
        {
            var handler = new TargetCommandTarget<CMakeProject, ProjectModel2.ProjectTarget>(Project, entry.Target, null) { PropertyHost = this.PropertyHost };
            CommandHandler = handler;
            EditHandler = handler;
            return;
        }

        CommandHandler = null;
        EditHandler = null;
    }
}

class TargetItem : TargetItemBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>
{
    public TargetItem(CMakeProject p, ProjectNode.TargetEntry entry, ItemFactory factory) : base(p, entry, factory, CMakeImageIndex.Folder_Normal_Closed, CMakeImageIndex.Folder_Normal_Open)
    {
    }

    /// <summary>
    /// Three cases: an entry with a target gets a TargetCommandTarget for the entry's
    /// configuration; an entry with at least one target among its children gets a
    /// ProjectCommandTarget; anything else gets no handlers.
    /// </summary>
    protected override void UpdateState(ProjectNode.TargetEntry entry)
    {
        ItemUri = Project.MakeItemUri(entry.Path);
        if (entry.Target != null)
        {
            var handler = new TargetCommandTarget<CMakeProject, ProjectModel2.ProjectTarget>(Project, entry.Target, entry.Configuration);
            CommandHandler = handler;
            EditHandler = handler;
            return;
        }

        if (entry.Children.FirstOrDefault(c => c is ProjectModel2.ProjectTarget) != null)
        {
            var projectHandler = new ProjectCommandTarget(Project, ItemUri);
            CommandHandler = projectHandler;
            EditHandler = projectHandler;
            return;
        }

        CommandHandler = null;
        EditHandler = null;
    }
}

/// <summary>
/// Read-only leaf for one reference of a target, identified by full path, that can be removed from
/// the target's link statements.
/// </summary>
class CMakeReferenceItem : ProjectItemBase, EditableNode
{
    private readonly ProjectModel2.ReferenceEntry _Reference;

    public CMakeReferenceItem(CMakeProject p, ProjectModel2.ReferenceEntry reference) : base(p, false)
    {
        State = ItemStates.ReadOnly;
        Caption = reference.Name;
        Icon = CMakeImageIndex.Reference;
        _Reference = reference;
        Matches(reference);
    }

    /// <summary>
    /// Matches another ReferenceEntry with the same full path.
    /// </summary>
    public override bool Matches(object newItem)
    {
        var reference = newItem as ProjectModel2.ReferenceEntry;
        if (reference != null)
        {
            if (reference.FullPath == _Reference?.FullPath)
                return true;
        }

        return false;
    }

    public override BrowseObjectProvider CreateProperties() => new PropertyContainer(new BrowseObject(this), PropertyHost, "CMake Reference");

    public DeleteFlags GetSupportedDeleteFlags() => DeleteFlags.RemoveFromProject;

    public string GetEditLabel() => null;

    public bool CanRename() => false;

    /// <summary>
    /// Finds the token naming the referenced target in the owner's target_link_libraries() lists,
    /// first by the target's CMake name, then by the name EditManager.GetTargetName returns. It
    /// throws when no referenced target or no token is found. After the user confirms, the token
    /// value is cleared, the edit state is updated and a reload is scheduled.
    /// </summary>
    public void Delete(bool onlyForCurrentTarget)
    {
        if (_Reference.ReferencedTarget == null)
            throw new Exception("Could not locate a target corresponding to " + _Reference.FullPath);

        var properties = Project.EditManager.GetTargetReferenceProperties(_Reference.OwnerTarget);
        var targetName = _Reference.ReferencedTarget.Info.name;

        // Null Lists leave token null, which leads to the lookup by link name and then to the
        // throw below.
        var token = properties.Lists?.SelectMany(l => l.Tokens).FirstOrDefault(t => t.Value == targetName);
        if (token == null)
        {
            var linkName = Project.EditManager.GetTargetName(_Reference.ReferencedTarget);
            token = properties.Lists?.SelectMany(l => l.Tokens).FirstOrDefault(t => t.Value == linkName);
        }

        if (token == null)
            throw new Exception("Unable to locate a direct reference to " + _Reference.Name + " among target_link_libraries() statements for " + _Reference.OwnerTarget.Info.name);

        if (Dialogs2.Confirm("Remove reference to " + _Reference.Name + "?"))
        {
            token.Value = null;

            var state = Project.EditManager.GetEditState(_Reference.OwnerTarget);
            if (state == null)
                throw new Exception("Could not locate changes collection for target");

            // AddedReferences is keyed by name, while RemovedReferences holds full paths, the key
            // ReferencesGroup.GetChildren filters on.
            state.AddedReferences.Remove(_Reference.Name);
            state.RemovedReferences.Add(_Reference.FullPath);
            Project.ScheduleReload(false);
        }
    }

    public void Rename(string newName)
    {
        throw new NotSupportedException();
    }

    public void OnSavedAs(string message)
    {
    }

    public class BrowseObject
    {
        private readonly CMakeReferenceItem _Item;

        public BrowseObject(CMakeReferenceItem sourceFileItem)
        {
            _Item = sourceFileItem;
        }

        public string FullPath => _Item._Reference?.FullPath;

        public string RawPath => _Item._Reference?.RawPath;
    }
}
