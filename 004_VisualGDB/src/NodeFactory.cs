/*
 * Turns each element of the CMake project model into the tree view node that displays it, chosen
 * by testing the element's runtime type in a fixed sequence. The first matching test decides, so
 * an element that fits several tests gets the node of the earliest one. The folder-like nodes are
 * handed this factory as well. Elements matching no test yield null.
 */
using VisualGDB.Backend.AdvancedProjectHelpers;

class NodeFactory
{
    /// <summary>
    /// Virtual, so a subclass can map further element kinds or replace these mappings, falling back
    /// to this method for the rest.
    /// </summary>
    public virtual TreeViewNode CreateNode(TreeContext context, ITreeElement element)
    {
        if (element is TreeNodeBase<TreeContext, TreeIcons.ImageIndex, CMakeModel.ProjectNode>.AllItemsNode allItems)
            return new ProjectRootNode(context, allItems, this);
        if (element is TreeNodeBase<TreeContext, TreeIcons.ImageIndex, CMakeModel.ProjectNode>.FolderNode folder)
            return new ConfigurationFolderNode(context, folder, this);
        if (element is TreeNodeBase<TreeContext, TreeIcons.ImageIndex, CMakeModel.ProjectNode>.ConfigurationNode configuration)
            return new ItemGroupNode(context, configuration, this);
        if (element is CMakeModel.ProjectFileRef projectFile)
            return new FileRefNode(context, projectFile);
        if (element is CMakeModel.ProjectNode project)
            return new ProjectItemNode(context, project, false);
        if (element is CMakeModel.ToolchainRef toolchain)
            return new ToolchainNode(context, toolchain);
        if (element is CMakeModel.ConfigGroup configGroup)
            return new FolderItemNode(context, configGroup);
        if (element is CMakeModel.OutputContainer outputs)
            return new AdditionalOutputsNode(context, outputs);
        if (element is CMakeModel.OutputEntry output)
            return new EntryNode(context, output);
        if (element is BuildHandle handle)
            return new HandleNode(context, handle);
        if (element is ProjectSettingsItem settings)
            return new SettingsNode(context, settings);
        if (element is ReferenceNode.ReferenceEntry reference)
            return new ReferenceNode(context, reference);
        // This generic item test runs late, so any element that also matched an earlier case keeps
        // that earlier node.
        if (element is TreeNodeBase<TreeContext, TreeIcons.ImageIndex, CMakeModel.ProjectNode>.ItemNode item)
            return new ItemTargetNode(context, item);
        if (element is VirtualSourceFolder.BackendObject<TreeContext, TreeIcons.ImageIndex, CMakeModel.ProjectNode> virtualFolder)
            return new BackendFolderNode(context, virtualFolder, this);
        if (element is CMakeModel.SourceRef source)
            return new SourceNode(context, source);
        if (element is ExtensionItem extension)
            return new ExtensionNode(context, extension);
        // Null means the element has no matching node type, so callers must check the result
        // before using it.
        return null;
    }
}
