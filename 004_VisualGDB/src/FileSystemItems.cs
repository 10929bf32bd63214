/*
 * Provides the folder nodes inside CMake targets and the top-level CMake group node. FolderItem
 * turns renames and drag-and-drop into CMakeEditManager source operations on the target that owns
 * the folder: folder moves run at once, and dropped files are copied in one batch per source
 * target. The static MoveItemsTo carries out that drop logic. CMakeGroupNode shows a progress node
 * while the project loads, or an error node and, when available, the CMake input files after a
 * failure, and handles configure, debug and cancel commands.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.CMakeClient;

internal class FolderItem : TreeItemBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>, EditableNode, ISymbolMapper, DragItem
{
    /// <summary>
    /// The two icons are for the closed and open folder states.
    /// </summary>
    public FolderItem(CMakeProject hostingProject, SourceNodeBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.GroupNode group, ProjectItemFactory factory)
        : base(hostingProject, group, factory, CMakeImageIndex.Folder_Normal_Closed, CMakeImageIndex.Folder_Normal_Open)
    {
    }

    /// <summary>
    /// Delete throws, so no delete action is offered.
    /// </summary>
    public DeleteFlags GetSupportedDeleteFlags() => DeleteFlags.None;

    public string GetEditLabel() => Label;

    /// <summary>
    /// Only a folder node can be renamed, and only in a project without a remote file system.
    /// </summary>
    public bool CanRename() => Style == DefaultFolderKind.Folder && project.RemoteFileSystem == null;

    public void Delete(bool selected)
    {
        throw new NotSupportedException();
    }

    public void OnSavedAs(string newPath)
    {
    }

    /// <summary>
    /// Moves the folder within its own target under the new name, then updates Path2 and the label
    /// in place, without a reload.
    /// </summary>
    public void Rename(string newName)
    {
        ProjectModel2.ProjectTarget target = CurrentFolderDescriptor.Target;
        if (target == null)
            return;

        // The trailing '/' is trimmed so that the last segment is the folder name, e.g.
        // "src/util/" becomes "src/util".
        string oldPath = CurrentFolderDescriptor.LastSegment.TrimEnd('/');
        var operation = new CMakeEditManager.SourceOperation.FolderMoveOperation(target, target, oldPath, PathUtil2.ReplaceFileName(oldPath, newName));
        project.EditManager.ExecuteSourceOperation(operation);
        Path2 = new BrowseSettings(PathUtil2.ReplaceFileName(Path2.Path, newName), PathUtil2.ReplaceFileName(Path2.LocalPath, newName), Path2.IsRemote);
        this.ShortName = newName;
    }

    /// <summary>
    /// Control is offered only on a local file system, only for a folder bound to a target, and
    /// only when at least one dragged item is a file or folder node.
    /// </summary>
    public ModifierKeys2 SelectSymbols(IEnumerable<DragItem> items)
    {
        if (project.RemoteFileSystem == null)
        {
            if (items.Any(v => v is CMakeFileItem || v is FolderItem) && CurrentFolderDescriptor.Target != null)
                return ModifierKeys2.Control;
        }
        return ModifierKeys2.None;
    }

    /// <summary>
    /// A folder without a target ignores drops.
    /// </summary>
    public void MapSymbols(IEnumerable<DragItem> items, ModifierKeys2 modifiers)
    {
        ProjectModel2.ProjectTarget target = CurrentFolderDescriptor.Target;
        if (target == null)
            return;

        MoveItemsTo(project, target, CurrentFolderDescriptor.LastSegment, items);
    }

    /// <summary>
    /// Folders are moved one by one as they are met, while files are collected per owning target
    /// and copied afterwards. Items that are neither a resolved file nor a folder bound to a target
    /// are skipped.
    /// </summary>
    public static void MoveItemsTo(CMakeProject hostingProject, ProjectModel2.ProjectTarget destinationTarget, string destinationPath, IEnumerable<DragItem> items)
    {
        var filesByTarget = new Dictionary<ProjectModel2.ProjectTarget, List<ProjectModel2.BuildConfig.CMakeSourceFile>>();
        foreach (DragItem item in items)
        {
            if (item is CMakeFileItem fileItem)
            {
                // A file counts only if its descriptor's owner is a target and its data is a CMake
                // source file.
                if (fileItem.Descriptor?.Owner is ProjectModel2.ProjectTarget fileTarget && fileItem.Descriptor.Data is ProjectModel2.BuildConfig.CMakeSourceFile sourceFile)
                {
                    if (!filesByTarget.TryGetValue(fileTarget, out var files))
                        filesByTarget[fileTarget] = files = new List<ProjectModel2.BuildConfig.CMakeSourceFile>();
                    files.Add(sourceFile);
                    continue;
                }
            }

            if (item is FolderItem folder)
            {
                ProjectModel2.ProjectTarget sourceTarget = folder.CurrentFolderDescriptor.Target;
                if (sourceTarget != null)
                {
                    string folderPath = folder.CurrentFolderDescriptor.FilePath;
                    // Dropping a folder onto itself throws. Folder moves made earlier in the same
                    // call have already run by then, and no file copies have.
                    if (NativePath.ArePathsEqual(Path.Combine(destinationTarget.FullPath, destinationPath), folderPath))
                        throw new Exception("Cannot move " + folderPath + " inside itself");

                    // The new location is destinationPath joined with the folder's name, and
                    // MoveFiles is set on the operation.
                    var operation = new CMakeEditManager.SourceOperation.FolderMoveOperation(sourceTarget, destinationTarget, folder.CurrentFolderDescriptor.LastSegment, PathUtil.MakeAbsolute(destinationPath, folder.CurrentFolderDescriptor.Name, PathSemanticsFlags.Default)) { MoveFiles = true };
                    hostingProject.EditManager.ExecuteSourceOperation(operation);
                }
            }
        }

        string prefix = destinationPath;
        if (!string.IsNullOrEmpty(prefix))
            prefix = prefix.TrimEnd('/', '\\') + "/";

        foreach (var pair in filesByTarget)
        {
            var operation = new CMakeEditManager.SourceOperation.FileCopyOperation(pair.Key, destinationTarget, pair.Value, prefix);
            hostingProject.EditManager.ExecuteSourceOperation(operation);
        }
    }

    /// <summary>
    /// A folder inside a target gets a target-bound command handler for its path; a group holding
    /// targets gets a ProjectItemCreator at its path; otherwise there are no commands or parent.
    /// </summary>
    protected override void InitializeFrom(SourceNodeBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.GroupNode group)
    {
        Path2 = project.GetBrowseSettings(group.FilePath);
        if (group.Target != null)
        {
            var handler = new CommandHandlerBase<CMakeProject, ProjectModel2.ProjectTarget>(project, group.Target, group.LastSegment);
            Commands = handler;
            Parent = handler;
            return;
        }

        if (group.Items.FirstOrDefault(v => v is ProjectModel2.ProjectTarget) != null)
        {
            var creator = new ProjectItemCreator(project, Path2);
            Commands = creator;
            Parent = creator;
            return;
        }

        Commands = null;
        Parent = null;
    }

    public object Data => null;

    /// <summary>
    /// Drag effects follow CanRename: only renameable folders on a local file system offer Control.
    /// </summary>
    public ModifierKeys2 GetAllowedEffects(IEnumerable<DragItem> items)
    {
        if (CanRename())
            return ModifierKeys2.Control;
        return ModifierKeys2.None;
    }
}

internal class CMakeGroupNode : TreeNodeBase2
{
    public CMakeGroupNode(CMakeProject hostingProject) : base(hostingProject, new CommandHandler(hostingProject))
    {
    }

    public override EnumPair NodeImage => EnumPair.FromEnum(CMakeImageIndex.CMake);

    /// <summary>
    /// Clears the children and rebuilds them for the mode: Loading gives a progress node; Failed
    /// gives an error node plus a CMake files folder when GetCMakeFileApiInput returns input; any
    /// other mode leaves no children.
    /// </summary>
    public void BuildChildren(NodeMode mode)
    {
        b_2.Clear();
        switch (mode)
        {
            case NodeMode.Loading:
                b_2.Add(new ProgressNode(dbq));
                return;
            case NodeMode.Failed:
                b_2.Add(new ErrorNode(dbq));
                CMakeListsFile input = ((CMakeProject)dbp).GetCMakeFileApiInput();
                if (input != null)
                    b_2.Add(new CMakeFilesFolderItem((CMakeProject)dbp, input));
                return;
        }
    }

    private class ProgressNode : TreeNodeBase2.ProgressNodeBase
    {
        public ProgressNode(ICommandHandler handler) : base(handler)
        {
        }

        public override EnumPair NodeImage => EnumPair.FromEnum(CMakeImageIndex.Progress);

        public override bool RunAction()
        {
            // The output pane is opened (brought to the front) and its sink closed at once, so only
            // its side effects run.
            AppHost.ActionRunner.ActiveSession.CreateOutputSink(NodeExpansionMode.Collapsed, true)?.OnFinished();
            return true;
        }
    }

    private class ErrorNode : TreeNodeBase2.ErrorNodeBase
    {
        public ErrorNode(ICommandHandler handler) : base(handler, null)
        {
        }

        public override EnumPair NodeImage => EnumPair.FromEnum(CMakeImageIndex.Error);
    }

    /// <summary>
    /// Handles the group node's commands; the menu group is CMakeConfigMenu.
    /// </summary>
    private class CommandHandler : ICommandHandler
    {
        private readonly CMakeProject _Project;

        public CommandHandler(CMakeProject hostingProject)
        {
            _Project = hostingProject;
        }

        public object CommandGroupId => CommandId.CMakeConfigMenu;

        public void ExecuteCommand(ICommandSource args, object command)
        {
            if (command is CommandId id)
            {
                switch (id)
                {
                    case CommandId.CancelCMakeInitialization:
                        _Project.Stop();
                        return;
                    case CommandId.ReloadCMakeProject:
                        _Project.Reconfigure(ReloadMode.ReloadModeDefault);
                        return;
                    case CommandId.CleanAndReconfigureCMake:
                        _Project.Reconfigure(ReloadMode.ReloadModeClean);
                        return;
                    case CommandId.LaunchCMakeDebugger:
                    case CommandId.CleanAndLaunchCMakeDebugger:
                        _Project.StartDebugSession(id == CommandId.CleanAndLaunchCMakeDebugger, null);
                        return;
                    case CommandId.CollapseAll:
                        // Same action as ProgressNode.RunAction, but it does nothing when there is
                        // no active session.
                        AppHost.ActionRunner.ActiveSession?.CreateOutputSink(NodeExpansionMode.Collapsed, true)?.OnFinished();
                        return;
                }
            }
        }

        /// <summary>
        /// Unknown commands return null; cancel is enabled only while loading, and
        /// clean-and-reconfigure only after a failure.
        /// </summary>
        public bool? QueryCommandState(object command)
        {
            if (command is CommandId id)
            {
                switch (id)
                {
                    case CommandId.CancelCMakeInitialization:
                        return _Project.LoadState.Mode == NodeMode.Loading;
                    case CommandId.CollapseAll:
                        return true;
                    case CommandId.ReloadCMakeProject:
                    case CommandId.LaunchCMakeDebugger:
                    case CommandId.CleanAndLaunchCMakeDebugger:
                        return _Project.LoadState.Mode != NodeMode.Loading;
                    case CommandId.CleanAndReconfigureCMake:
                        return _Project.LoadState.Mode == NodeMode.Failed;
                }
            }
            return null;
        }
    }
}
