/*
 * Folder nodes of the CMake source tree: plain directory folders, virtual folders and filter
 * folders. VirtualSourceFolderItem sends rename, drop and delete to the project's EditManager as
 * source-group edits when it can. Rename and delete then also run the base behaviour. A drop
 * handled as a group move skips the base behaviour. FilterFolderItem sends commands through a
 * handler bound to the filter's target.
 */
using System.Collections.Generic;
using System.Linq;
using static VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.CMakeClient;
using FileNode = SourceNodeBase<CMakeProject, VisualGDB.CMakeClient.CMakeImageIndex, ProjectModel2.ProjectTarget>.FileNode;
using FilterDefinition = SourceNodeBase<CMakeProject, VisualGDB.CMakeClient.CMakeImageIndex, ProjectModel2.ProjectTarget>.FilterDefinition;
using ContainerNode = SourceNodeBase<CMakeProject, VisualGDB.CMakeClient.CMakeImageIndex, ProjectModel2.ProjectTarget>.ContainerNode;

class FolderNode4 : FolderNode<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>
{
    public FolderNode4(CMakeProject builder, ContainerNode container)
        : base(builder, builder.SourceFileSettings, container, CMakeImageIndex.Folder_Normal_Open, CMakeImageIndex.Folder_Normal_Closed)
    {
    }
}

/// <summary>
/// Virtual folder whose rename, move and delete are written to the target's model when the folder
/// is a SourceGroupFolder with a target.
/// </summary>
class VirtualSourceFolderItem : VirtualFolderNode<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>
{
    public VirtualSourceFolderItem(CMakeProject builder, BackendObject<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget> folder, IProjectAnalyzer<CMakeProject> analyzer)
        : base(builder, folder, analyzer, GetIcon(folder.Folder, false), GetIcon(folder.Folder, true))
    {
    }

    /// <summary>
    /// A source group of the CMake files shows with the CMake folder icon, a virtual folder of the
    /// settings with the filter icon.
    /// </summary>
    static CMakeImageIndex GetIcon(VirtualSourceFolder folder, bool open)
    {
        if (folder.Mode == CMakeProjectModel.FolderMode.SourceGroups)
            return open ? CMakeImageIndex.Folder_CMake_Open : CMakeImageIndex.Folder_CMake_Closed;
        return open ? CMakeImageIndex.Folder_Filter_Open : CMakeImageIndex.Folder_Filter_Closed;
    }

    /// <summary>
    /// Returns Control when any dragged item is not a FileNode owned by this folder's target, for
    /// example a file from another target. With a null target, non-file items have a null owner and
    /// match, so None is returned.
    /// </summary>
    public override ModifierKeys2 SelectSymbols(IEnumerable<DragItem> items)
    {
        var target = FolderObject.Target;
        if (items.FirstOrDefault(x => !ReferenceEquals((x as FileNode)?.Owner as ProjectModel2.ProjectTarget, target)) != null)
            return ModifierKeys2.Control;
        return ModifierKeys2.None;
    }

    public override void Rename(string name)
    {
        // The project and folder checks only decide whether the model is edited. The base Rename
        // runs in every case.
        var project = this.project;
        if (project != null)
        {
            var folder = FolderObject.Folder as SourceGroupFolder;
            if (folder != null)
            {
                var target = FolderObject.Target;
                if (target != null)
                    project.EditManager.RenameSourceGroup(target, folder, name);
            }
        }

        base.Rename(name);
    }

    public override void MapSymbols(IEnumerable<DragItem> items, ModifierKeys2 keys)
    {
        var project = this.project;
        if (project != null)
        {
            var folder = FolderObject.Folder as SourceGroupFolder;
            if (folder != null)
            {
                var target = FolderObject.Target;
                if (target != null)
                {
                    // Only CMakeFileItem entries are moved, by source path. Returning here skips
                    // the base MapSymbols for a group folder with a target.
                    project.EditManager.MoveSourcesToGroup(target, folder, items.OfType<CMakeFileItem>().Select(x => x.Descriptor.SourcePath).ToArray());
                    return;
                }
            }
        }

        base.MapSymbols(items, keys);
    }

    public override void Delete(bool deleteFiles)
    {
        // The base delete runs first. A group with a target then gets RenameSourceGroup with a
        // null name.
        base.Delete(deleteFiles);
        var project = this.project;
        if (project != null)
        {
            var folder = FolderObject.Folder as SourceGroupFolder;
            if (folder != null)
            {
                var target = FolderObject.Target;
                if (target != null)
                    project.EditManager.RenameSourceGroup(target, folder, null);
            }
        }
    }
}

class FilterFolderItem : SourceFilterNode<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>
{
    public FilterFolderItem(CMakeProject builder, FilterDefinition filter, ProjectItemFactory factory)
        : base(builder, filter, factory, CMakeImageIndex.Folder_Filter_Closed, CMakeImageIndex.Folder_Filter_Open)
    {
    }

    /// <summary>
    /// A filter with a target gets a fresh handler that serves as both Commands and Parent, with
    /// LastOperation set to this label. Without a target both are cleared, so nothing stays from a
    /// previous filter.
    /// </summary>
    protected override void ApplyFilter(FilterDefinition filter)
    {
        if (filter.Target != null)
        {
            var handler = new CommandHandlerBase<CMakeProject, ProjectModel2.ProjectTarget>(project, filter.Target, null) { LastOperation = Label };
            Commands = handler;
            Parent = handler;
            return;
        }

        Commands = null;
        Parent = null;
    }
}
