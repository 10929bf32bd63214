/*
 * Chooses the inner item behind a normal folder node from its cached state. A folder with file
 * info is shown through a file-folder item. A folder with a library item among its children is
 * shown as a generic directory at its host path. Any other folder gets no inner item.
 */
using MeldeTia.Tools;
using System.IO;
using System.Linq;

class NormalFolderNode : FolderNavigatorItem<ResolveContext, WindowsExplorerBase.ImageIndex, ItemNavigatorItem.LibraryItem>
{
    public NormalFolderNode(ResolveContext owner,
        ProjectNavigatorItem<ResolveContext, WindowsExplorerBase.ImageIndex, ItemNavigatorItem.LibraryItem>.CachedState cachedState, TargetFactory factory)
        : base(owner, cachedState, factory, WindowsExplorerBase.ImageIndex.Folder_Normal_Closed, WindowsExplorerBase.ImageIndex.Folder_Normal_Open)
    {
    }

    protected override void ApplyNodeData(CachedState ownerInfo)
    {
        // Set before the branches because the generic-directory case below is built from this
        // path.
        RootDirectory = Owner.GetHostPath(ownerInfo.Name);
        if (ownerInfo.FileInfo != null)
        {
            var ffs = new FileFolderNavigatorItem<ResolveContext, ItemNavigatorItem.LibraryItem>(Owner, ownerInfo.FileInfo, ownerInfo.Filter);
            // Each branch sets InnerItem and FileFolderBinder to the same object, or both to null,
            // so the two stay paired.
            InnerItem = ffs;
            FileFolderBinder = ffs;
        }
        else if (ownerInfo.Children.FirstOrDefault(c => c is ItemNavigatorItem.LibraryItem) != null)
        {
            var folder = new ProjectNavigator_GenericDirectoryAsFolder(Owner, RootDirectory);
            InnerItem = folder;
            FileFolderBinder = folder;
        }
        else
        {
            InnerItem = null;
            FileFolderBinder = null;
        }
    }
}
