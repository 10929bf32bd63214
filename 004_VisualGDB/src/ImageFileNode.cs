/// <summary>
/// The flash file-system (SPIFFS) partition of an Arduino sketch in the project tree: the sketch's
/// data folder, whose files go into the image, with how the image is built and where it goes
/// (FolderNode2 shows it).
/// </summary>
class ImageFileNode : SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.ContainerNode
{
    public readonly ImageBuilder.ImageDescriptor Descriptor;

    public ImageFileNode(ImageBuilder.ImageDescriptor descriptor)
        : base(new ComponentEntry(new FolderInfo(descriptor.DataDirectory, PathKind.Directory), "."), null, null)
    {
        Descriptor = descriptor;
        Tooltip = "SPIFFS partition (" + descriptor.FileName + ")";
        CollapsedIcon = ExternalProjectImages.ExternalProjectImageIndex.Tree;
        ExpandedIcon = ExternalProjectImages.ExternalProjectImageIndex.Tree;
        OwnsLocalFiles = true;
    }
}
