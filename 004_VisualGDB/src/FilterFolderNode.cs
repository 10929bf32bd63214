/// <summary>
/// Tree node for a filter folder, drawn with the closed and open filter-folder images. When the
/// filter definition names a target, ApplyFilter wraps it in a ValueEditorNode with no name or
/// command id and uses that one object as both command handler and parent. Otherwise it clears
/// both.
/// </summary>
class FilterFolderNode : SourceFilterNode<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>
{
    public FilterFolderNode(BuildSystemBase owner, SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FilterDefinition description, NullSettingsSerializer serializer)
        : base(owner, description, serializer, ExternalProjectImages.ExternalProjectImageIndex.Folder_Filter_Closed, ExternalProjectImages.ExternalProjectImageIndex.Folder_Filter_Open)
    {
    }

    protected override void ApplyFilter(SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FilterDefinition description)
    {
        if (description.Target != null)
        {
            var editor = new ValueEditorNode(project, description.Target, null, default(ProjectTreeCommand?));
            Commands = editor;
            Parent = editor;
            return;
        }
        Commands = null;
        Parent = null;
    }
}
