/*
 * Represents one virtual folder (filter) of a CMake project as a tree node, with
 * `VirtualFolderItem` wrapping a settings folder and linking it to its parent, subfolders and
 * files. The node keeps that wrapper in `_Folder`, and the nested `FolderNodeHandler` reaches it
 * through its `par` reference. Creating, removing and dropping change both the settings objects
 * and the wrapper tree, then save the settings and reload the explorer. Dropping files first
 * strips their relative paths from every virtual folder, so each file ends up listed only in the
 * target folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ProjectProperties = VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings;

internal partial class SourceFilterItem : ProjectItemBase, IProjectSettings, IDropTarget, IPropertySource
{
    public bool IsVisible { get { return true; } }
    public TreeItemInfo Icon { get { return TreeItemInfo.Folder; } }
    public string ToolTip { get { return null; } }

    public SourceFilterItem(ItemServices Storage, VirtualFolderItem Folder)
        : base(Storage, true)
    {
        _FileType = NodeFlags.VirtualFolder;
        Name = Folder.Folder.Name;
        NodePath = new MakefilePath(Folder.Path);
        Handler = new FolderNodeHandler(Storage, this);

        _ImageIndex = ExternalProjectImages.ExternalProjectImageIndex.Folder_Filter_Closed;
        _SelectedImageIndex = ExternalProjectImages.ExternalProjectImageIndex.Folder_Filter_Open;

        // `_Folder` must be set before `SetSourceItem`, which reads `_Folder.Folder`; passing the
        // same wrapper always matches, so this call just fills the children.
        _Folder = Folder;
        SetSourceItem(Folder);
    }

    public class BrowseObject 
    {
        public BrowseObject(SourceFilterItem sourceFileItem)
        {
            _Item = sourceFileItem;
        }

        private SourceFilterItem _Item;
    }

    public override bool SetSourceItem(object newData)
    {
        VirtualFolderItem newFolder = newData as VirtualFolderItem;
        // A null argument or one of another type gives a null `newFolder`, which never equals the
        // non-null folder the constructor requires, so false is returned.
        if (newFolder?.Folder != _Folder.Folder)
        {
            return false;
        }
        else
        {
            _Folder = newFolder;
            // Children list the subfolders first, then the files.
            SetChildren(_Folder.Children.ToArray());
            return true;
        }
    }

    public override ICustomProperties GetProperties()
    {
        return new PropertyPageSet2(new BrowseObject(this), base.OnPropertiesChanged, "Source Filter Properties");
    }   
	    
    public void RemoveFolder(bool b)
    {
        // A folder without a parent is top-level and lives in the settings root list; a nested one
        // must be removed from both its parent's settings list and its parent's wrapper list.
        if (_Folder.Parent == null)
            ProjectManager.Settings.VirtualFolders.Remove(_Folder.Folder);
        else
        {
            _Folder.Parent.Folder.Subfolders.Remove(_Folder.Folder);
            _Folder.Parent.Subfolders.Remove(_Folder);
        }

        ProjectManager.SaveSettings();
        ProjectManager.Reload(false);
    }

    public class VirtualFolderItem : ProjectNodeChild
    {
        public VirtualFolderItem(ProjectProperties.VirtualProjectItemFolder folder, VirtualFolderItem parent)
        {
            Folder = folder ?? throw new ArgumentException(nameof(folder));
            Parent = parent;
        }
        public string Name => Folder.Name;
        public virtual string UniqueID => "vfolder:" + Folder?.Name;
        public string Path => (Parent?.Path ?? "vfolder:/") + "/" + Folder?.Name;
        public IEnumerable<ProjectNodeChild> Children => Subfolders.Cast<ProjectNodeChild>().Concat(Files);

        public ProjectProperties.VirtualProjectItemFolder Folder;
        public VirtualFolderItem Parent;
        public List<VirtualFolderItem> Subfolders = new List<VirtualFolderItem>();
        public List<ProjectNodeChild> Files = new List<ProjectNodeChild>();
    }

    #region Callbacks

    public void RenameFolder(string newName)
    {
        // Path is derived from the folder name, so `NodePath` is rebuilt after the rename; the
        // settings are saved without a reload.
        Name = _Folder.Folder.Name = newName;
        NodePath = new MakefilePath(_Folder.Path);
        ProjectManager.SaveSettings();
    }
    
    public void OnNameEdited(string value)
    {

    }

    public DropEffect CanAcceptItems(IEnumerable<DragItem> items)
    {
        // An empty selection gives None. Move is offered only when every item wraps a
        // `SourceFile`; for example, two items with one source file count 1 against 2 and are
        // refused.
        if (items.FirstOrDefault() != null)
        {
            var files = items.Select(item => item.UnderlyingObject).OfType<SourceFile>();

            if (files.Count() == items.Count())
                return DropEffect.Move;
        }

        return DropEffect.None;
    }

    public void DropItems(IEnumerable<DragItem> items, DropEffect effect)
    {
        foreach (var file in items.Select(item => item.UnderlyingObject).OfType<SourceFile>())
        {
            // Clearing the path from all folders first turns the drop into a move, and the
            // `Contains` check keeps the target free of duplicates.
            RemoveFromFolders(file, ProjectManager.Settings.VirtualFolders);
            if (!_Folder.Folder.Contents.Contains(file.RelativePath))
                _Folder.Folder.Contents.Add(file.RelativePath);
        }

        ProjectManager.SaveSettings();
        ProjectManager.Reload(false);

        // Selection happens after the reload so the node path refers to the rebuilt tree.
        var target = items.OfType<FocusTarget>().FirstOrDefault();
        if (target != null)
            ProjectManager.SelectNode(target.NodePath, false);
    }

    private class FolderNodeHandler : TreeNodeHandler
    {
        public FolderNodeHandler(ItemServices Storage, SourceFilterItem par)
            : base(Storage, default(MakefilePath))
        {
            this.par = par;
        }


        public override bool? GetCheckState(object value)
        {
            // The new-folder action is reported as checked and the excluded-from-build state as
            // unchecked; other values fall back to the base handler.
            if (value is NodeAction)
            {
                var action = (NodeAction)value;
                if (action == NodeAction.NewFolder)
                    return true;
            }

            if (value is CheckValue)
            {
                var check = (CheckValue)value;
                if (check == CheckValue.ExcludedFromBuild)
                    return false;
            }

            return base.GetCheckState(value);
        }

        public override void ExecuteNewFolder(IActionContext context, object item)
        {
            if (item is NodeAction)
            {
                var opt = (NodeAction)item;
                if (opt == NodeAction.NewFolder)
                {
                    var vf = new ProjectProperties.VirtualProjectItemFolder { Name = FolderName };
                    // The new settings folder and its wrapper are added to the parent's settings
                    // and wrapper lists, then saved and reloaded, and the new node is selected by
                    // its derived path.
                    var vfd = new VirtualFolderItem(vf, par._Folder);
                    par._Folder.Folder.Subfolders.Add(vf);
                    par._Folder.Subfolders.Add(vfd);

                    ProjectExplorer.SaveSettings();
                    ProjectExplorer.Reload(false);
                    ProjectExplorer.SelectNode(new MakefilePath(vfd.Path), true);
                    return;
                }                
            }

            base.ExecuteNewFolder(context, item);
        }

        private SourceFilterItem par;
    }


    /// <summary>
    /// Walks the folders depth-first, removing the file's relative path at every nesting level.
    /// </summary>
    public static void RemoveFromFolders(SourceFile file, IEnumerable<ProjectProperties.VirtualProjectItemFolder> folders)
    {
        foreach (var folder in folders)
        {
            folder.Contents.Remove(file.RelativePath);
            RemoveFromFolders(file, folder.Subfolders);
        }
    }

    #endregion

    private VirtualFolderItem _Folder;
}
