class SdkFolderNode : BrowsableDirectory
{
    public SdkFolderNode(SourceNode source, ImageMap<SourceNode, ImageSources.ImageIndex, BindingDescriptors.ValueBinding>.ImageMapBinding binding, BinderFactoryBase factory)
        : base(source, binding, factory)
    {
    }

    public override bool UpdateDisplayState(object context)
    {
        // When the base update fails, the name and icons are left as they were and false is
        // returned.
        if (!base.UpdateDisplayState(context))
            return false;

        ImageMap<SourceNode, ImageSources.ImageIndex, BindingDescriptors.ValueBinding>.ImageMapBinding file = context as ImageMap<SourceNode, ImageSources.ImageIndex, BindingDescriptors.ValueBinding>.ImageMapBinding;
        // A context of any other type keeps the current name and icons but still reports success.
        if (file != null)
        {
            HostControl host = owner as HostControl;
            // Only the "src" folder directly under the host path is marked as the SDK. A missing
            // host or host path falls through to the plain folder look.
            if (host != null && host.path != null && BaseUtils.FileUtils.arePathsEqual(host.path + "\\src", file.path))
            {
                displayName = "Pico SDK";
                iconIndex = ImageSources.ImageIndex.RaspberryPi;
                expandedIconIndex = ImageSources.ImageIndex.RaspberryPi;
            }
            else
            {
                // Resetting every field here lets a node that matched before return to a plain
                // folder when its path no longer matches.
                displayName = file.name;
                iconIndex = ImageSources.ImageIndex.Folder_Normal_Closed;
                expandedIconIndex = ImageSources.ImageIndex.Folder_Normal_Open;
            }
        }
        return true;
    }
}
