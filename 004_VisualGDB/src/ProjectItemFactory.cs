/*
 * Chooses the tree node class for each backend object and acts as the IProjectAnalyzer that nodes
 * use to create their children. Checks run top to bottom and the first match wins. An object that
 * matches more than one type gets the earlier node, so the order of the checks matters. Objects of
 * no listed type give null.
 */
using ZalmeZa.CodeModel;
using static VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder;
using VisualGDB.CMakeClient;
using FileNode = SourceNodeBase<CMakeProject, VisualGDB.CMakeClient.CMakeImageIndex, ProjectModel2.ProjectTarget>.FileNode;
using FilterDefinition = SourceNodeBase<CMakeProject, VisualGDB.CMakeClient.CMakeImageIndex, ProjectModel2.ProjectTarget>.FilterDefinition;
using GroupNode = SourceNodeBase<CMakeProject, VisualGDB.CMakeClient.CMakeImageIndex, ProjectModel2.ProjectTarget>.GroupNode;
using ContainerNode = SourceNodeBase<CMakeProject, VisualGDB.CMakeClient.CMakeImageIndex, ProjectModel2.ProjectTarget>.ContainerNode;

class ProjectItemFactory : IProjectAnalyzer<CMakeProject>
{
    public virtual AnalysisResult CreateItem(CMakeProject builder, IIdentifiable treeNode)
    {
        if (treeNode is FileNode file)
            return new CMakeFileItem(builder, file, this);
        if (treeNode is FilterDefinition filter)
            return new FilterFolderItem(builder, filter, this);
        if (treeNode is GroupNode group)
            return new FolderItem(builder, group, this);
        if (treeNode is ProjectModel2.CMakeConfig config)
            return new CMakeProjectNode(builder, config);
        if (treeNode is ProjectModel2.ProjectTarget target)
            return new CMakeTargetItem(builder, target, false);
        if (treeNode is ProjectModel2.CMakeSource source)
            return new ReferencesFolderItem(builder, source);
        if (treeNode is ProjectModel2.ReferenceEntry reference)
            return new ReferenceItem(builder, reference);
        if (treeNode is ProjectModel2.OutputList outputs)
            return new OutputsFolderItem(builder, outputs);
        if (treeNode is ProjectModel2.OutputFile output)
            return new OutputFileItem(builder, output);
        if (treeNode is ItemFolder itemFolder)
            return new AddItemsFolderItem(builder, itemFolder);
        if (treeNode is CMakeListsFile cmakeFiles)
            return new CMakeFilesFolderItem(builder, cmakeFiles);
        if (treeNode is VirtualFolderObject virtualFolder)
            return new SourceFilterFolder(builder, virtualFolder);
        // ContainerNode is tested before the general BackendObject case, so containers become
        // FolderNode4 and not virtual source folders.
        if (treeNode is ContainerNode container)
            return new FolderNode4(builder, container);
        if (treeNode is BackendObject<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget> folder)
            return new VirtualSourceFolderItem(builder, folder, this);
        if (treeNode is ProjectModel2.ResourceDirectory rsrc)
            return new ResourceDirectoryItem(builder, rsrc);
        if (treeNode is PendingPackage pending)
            return new LoadingPlaceholderItem(builder, pending);

        // Unrecognized objects give null.
        return null;
    }

    /// <summary>
    /// The interface entry point forwards to the virtual CreateItem, so subclasses override only
    /// CreateItem.
    /// </summary>
    AnalysisResult IProjectAnalyzer<CMakeProject>.Analyze(CMakeProject builder, IIdentifiable treeNode) => CreateItem(builder, treeNode);
}
