using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ProjectNode = ProjectNodeBase<CMakeProject, IconCatalog.ImageIndex, ModelTypes.LibraryEntry>;
using ProjectBackendObject = VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder.BackendObject<CMakeProject, IconCatalog.ImageIndex, ModelTypes.LibraryEntry>;

class FolderItem : ProjectItemBase
{
    private readonly FolderItemData _Data;

    public FolderItem(CMakeProject project, FolderItemData data) : base(project, true)
    {
        _Data = data;
        if (data.Icon.HasValue)
        {
            Icon = data.Icon.Value;
        }
        else
        {
            Icon = IconCatalog.ImageIndex.Folder_Normal_Closed;
            OpenIcon = IconCatalog.ImageIndex.Folder_Normal_Open;
        }

        ItemUri = project.MakeItemUri(data.FullPath);
        Caption = data.Name;

        Refresh(_Data);
    }

    public override bool Refresh(object newItem)
    {
        // Returning false tells the caller this node no longer matches the new data and should be
        // replaced rather than updated in place; a null or non-folder argument also yields false.
        if ((newItem as FolderItemData)?.FullPath != _Data.FullPath)
            return false;

        var newList = new List<IRequestTarget>();

        // Directory listing errors are swallowed so an unreadable or deleted folder shows up empty
        // instead of breaking the tree.
        try
        {
            foreach (var sd in Directory.GetDirectories(_Data.FullPath))
            {
                // A null filter accepts every entry, since the comparison with false is true when
                // Invoke is never called; only an explicit false hides a subdirectory.
                if (_Data.Filter?.Invoke(new EntryFilterArgs { IsDirectory = true, FileName = Path.GetFileName(sd) }) != false)
                    newList.Add(new FolderItemData { Filter = _Data.Filter, FullPath = sd });
            }
        }
        catch
        {
        }

        // Kept apart from the directory loop so a failure listing files still keeps the subfolders
        // already collected.
        try
        {
            var makefile = new MakefileItem(_Data.FullPath, PathStyle.Native);
            foreach (var file in Directory.GetFiles(makefile.Directory))
            {
                // Same rule as for subdirectories: only an explicit false from the filter hides a
                // file.
                if (_Data.Filter?.Invoke(new EntryFilterArgs { IsDirectory = false, FileName = Path.GetFileName(file) }) != false)
                    newList.Add(new ProjectNode.FileNode(makefile.CreateFileReference(file), null) { Flags = 15 });
            }
        }
        catch
        {
        }

        // Children are replaced as a whole even when both listings failed, which clears any stale
        // entries.
        SetChildren(newList);
        return true;
    }

    /// <summary>
    /// Shows the folder's full path in the properties window under the caption "Folder Properties".
    /// </summary>
    public override BrowseObjectProvider CreateProperties() => new PropertyContainer(new BrowseObject(this), PropertyHost, "Folder Properties");

    public class BrowseObject
    {
        private readonly FolderItem _Item;

        public BrowseObject(FolderItem sourceFileItem)
        {
            _Item = sourceFileItem;
        }

        public string Path => _Item._Data.FullPath;
    }

    public class EntryFilterArgs
    {
        public bool IsDirectory;
        public string FileName;
    }

    /// <summary>
    /// Tree data for an on-disk folder; FullPath doubles as the UniqueID, so two entries with the
    /// same path count as the same node.
    /// </summary>
    public class FolderItemData : IRequestTarget
    {
        public string FullPath;
        public Predicate<EntryFilterArgs> Filter;
        public IconCatalog.ImageIndex? Icon;
        public string Name;

        public string UniqueID => FullPath;
    }
}
