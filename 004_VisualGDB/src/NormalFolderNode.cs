/*
 * Tree node for an ordinary project folder that can be renamed or deleted through the project's
 * code model editor. Deleting and renaming both go through UpdateFolder, which returns a primary
 * node result and related results whose handles are then disposed. Initialization resolves browse
 * settings for the folder path. When a target is given, it also attaches a ValueEditorNode named
 * by the last path segment as both command handler and parent.
 */
using MeldeTia.Tools;

class NormalFolderNode : TreeItemBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>, EditableNode
{
    public NormalFolderNode(BuildSystemBase owner, SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.GroupNode description, NullSettingsSerializer serializer)
        : base(owner, description, serializer, ExternalProjectImages.ExternalProjectImageIndex.Folder_Normal_Closed, ExternalProjectImages.ExternalProjectImageIndex.Folder_Normal_Open)
    {
    }

    public DeleteFlags GetSupportedDeleteFlags() => project.GetFolderDeleteFlags();

    public string GetEditLabel() => Label;

    /// <summary>
    /// A folder can be renamed when the project lets its folders be removed or deleted at all.
    /// </summary>
    public bool CanRename() => project.GetFolderDeleteFlags() != 0;

    public void Delete(bool b)
    {
        // Passing null as the new name makes the update a removal, and b is forwarded unchanged.
        var result = project.CodeModelEditor.UpdateFolder(CurrentFolderDescriptor, null, b);
        DisposeAll(result);
    }

    public void OnSavedAs(string path)
    { }

    public void Rename(string folder)
    {
        var result = project.CodeModelEditor.UpdateFolder(CurrentFolderDescriptor, folder, false);
        CurrentFolderDescriptor.Rename(folder);
        DisposeAll(result);
        // The descriptor is renamed only after UpdateFolder returns, and Path2 takes the primary
        // result's new path after the handles are disposed.
        Path2 = result.Primary.NewPath;
    }

    void DisposeAll(FolderUpdateResult result)
    {
        result.Primary.Handle?.Dispose();
        foreach (NodeResult item in result.Related.EnsureNotNull())
            item.Handle?.Dispose();
    }

    protected override void InitializeFrom(SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.GroupNode description)
    {
        Path2 = project.GetBrowseSettings(description.FilePath);
        if (description.Target != null)
        {
            var editor = new ValueEditorNode(project, description.Target, description.LastSegment, default(ProjectTreeCommand?));
            Commands = editor;
            Parent = editor;
            return;
        }
        Commands = null;
        Parent = null;
    }
}
