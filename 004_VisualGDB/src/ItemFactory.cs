/*
 * Maps each model object in the CMake project tree to the node that displays it, so every
 * GetChildren result elsewhere becomes a node through CreateItem. The first case whose type
 * matches wins, so their order decides which node a type that matches several cases gets. Nodes
 * that build children of their own, such as subtree, target and virtual folder nodes, receive this
 * factory so their children are created the same way.
 */
using VisualGDB.CMakeClient;
using ProjectNode = ProjectNodeBase<CMakeProject, VisualGDB.CMakeClient.CMakeImageIndex, ProjectModel2.ProjectTarget>;
using ProjectBackendObject = VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder.BackendObject<CMakeProject, VisualGDB.CMakeClient.CMakeImageIndex, ProjectModel2.ProjectTarget>;

class ItemFactory
{
    /// <summary>
    /// Returns null for any object whose type matches no case.
    /// </summary>
    public virtual IRequestHandler CreateItem(CMakeProject parent, IRequestTarget obj)
    {
        switch (obj)
        {
            case ProjectNode.FileNode sfi:
                return new SourceFileItem(parent, sfi, this);
            case ProjectNode.SubtreeEntry ft:
                return new ProjectSubtreeItem(parent, ft, this);
            case ProjectNode.TargetEntry fld:
                return new TargetItem(parent, fld, this);
            case ProjectModel2.CMakeConfig removeItem:
                return new ProjectSettingsItem(parent, removeItem);
            // Targets are shown as CMakeTargetNode with false passed for its last argument.
            case ProjectModel2.ProjectTarget artItem:
                return new CMakeTargetNode(parent, artItem, false);
            case ProjectModel2.CMakeSource artFolder:
                return new ReferencesGroup(parent, artFolder);
            case ProjectModel2.ReferenceEntry refItem:
                return new CMakeReferenceItem(parent, refItem);
            case ProjectModel2.OutputList artOutputsFolder:
                return new AdditionalOutputsGroup(parent, artOutputsFolder);
            case ProjectModel2.OutputFile artOutputFile:
                return new AdditionalOutputItem(parent, artOutputFile);
            case CMakeProject.SettingsFileSource natvisFolderObject:
                return new NatvisFilesGroup(parent, natvisFolderObject);
            case CMakeFilesList artifactsFolderObject:
                return new CMakeFilesGroup(parent, artifactsFolderObject);
            case VirtualFolderTree.VirtualFolder vent:
                return new VirtualFolderTree(parent, vent);
            // Folder data and virtual folder entries get their own node types.
            case FolderItem.FolderItemData folderItemObject:
                return new FolderItem(parent, folderItemObject);
            case ProjectBackendObject fi:
                return new VirtualFolderItem(parent, fi, this);
            case ProjectModel2.ResourceDirectory rdp:
                return new ResourceDirectoryItem(parent, rdp);
            case PendingPackage phi:
                return new LoadingPackageItem(parent, phi);

            default:

                return null;
        }
    }
}
