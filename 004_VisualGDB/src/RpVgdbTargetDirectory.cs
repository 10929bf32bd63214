/// <summary>
/// Tree item shown as a folder with gear icons (open when expanded, closed otherwise) under a fixed
/// label; its properties panel wraps the nested browse object under the title "SDK Properties".
/// </summary>
class SdkTargetsNode : SourceFileItem
{
    public SdkTargetsNode(HostControl host, BindingDescriptors.PropertyBinding binding)
        : base(host, binding)
    {
        expandedIconIndex = ImageSources.ImageIndex.Folder_Gear_Open;
        iconIndex = ImageSources.ImageIndex.Folder_Gear_Closed;
        displayName = "Pico SDK Targets";
    }

    public override PropertiesProvider GetProperties()
    {
        return new BrowseObjectPropertiesProvider(new SdkTargetsNode.BrowseObject(this), host, "SDK Properties");
    }

    /// <summary>
    /// Declares no members of its own, so it exposes only what the base browse object provides.
    /// </summary>
    public class BrowseObject : SourceFileItem.BrowseObject
    {
        public BrowseObject(SourceFileItem sourceFileItem)
            : base(sourceFileItem)
        {
        }
    }
}
