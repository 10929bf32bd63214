/// <summary>
/// Tree node for a project file whose delete flags come from the project's item list.
/// </summary>
class ProjectItemNode : FolderFileItem<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>
{
    public ProjectItemNode(BuildSystemBase owner, SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode file, NullSettingsSerializer serializer) : base(owner, file, serializer)
    {
    }

    public override void OnSavedAs(string path)
    {
        base.OnSavedAs(path);
        // After the base save-as handling, the project records the new path against this file's
        // descriptor.
        project.SetFilePath(Descriptor, path);
    }

    /// <summary>
    /// True when the code model editor's item list has an entry for this file's descriptor; the
    /// delete state it reports is discarded.
    /// </summary>
    protected override bool HasApp
    {
        get
        {
            DeleteFlags kind;
            return project.CodeModelEditor.TryGetItemState(Descriptor, out kind);
        }
    }

    public override DeleteFlags GetSupportedDeleteFlags()
    {
        DeleteFlags kind;
        // Files the item list does not know can be neither removed nor deleted.
        if (!project.CodeModelEditor.TryGetItemState(Descriptor, out kind))
            return DeleteFlags.None;
        // For a file the item list knows, its reported delete flags are returned as they are.
        return kind;
    }

    protected override NodeResult RemoveItem(SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode file, bool b)
    {
        // Removal is an UpdateFile call with no new name, and the flag b is passed through
        // unchanged.
        return project.CodeModelEditor.UpdateFile(file, null, b);
    }

    protected override NodeResult RenameItem(SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode file, string name)
    {
        // Renaming always passes false as the third argument, while removal forwards its flag.
        return project.CodeModelEditor.UpdateFile(file, name, false);
    }
}


/// <summary>
/// Virtual folder node that reuses the closed and open filter-folder images and passes the analyzer
/// on to its base.
/// </summary>
class VirtualSourceFolderNode : VirtualFolderNode<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>
{
    public VirtualSourceFolderNode(BuildSystemBase owner, VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder.BackendObject<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2> description, IProjectAnalyzer<BuildSystemBase> analyzer)
        : base(owner, description, analyzer, ExternalProjectImages.ExternalProjectImageIndex.Folder_Filter_Closed, ExternalProjectImages.ExternalProjectImageIndex.Folder_Filter_Open)
    {
    }
}
