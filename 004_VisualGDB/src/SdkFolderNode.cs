using VisualGDB.CMakeClient;

/// <summary>
/// Virtual folder holding the Pico SDK targets.
/// </summary>
class SdkFolderNode : CMakeProjectNode
{
    /// <summary>
    /// The gear icons and fixed label are set once here, not refreshed later, so the folder keeps
    /// this look.
    /// </summary>
    public SdkFolderNode(PicoSDKProjectSubsystem dh, ProjectModel2.CMakeConfig a) : base(dh, a)
    {
        // Use gear icons to visually distinguish the Pico SDK Targets folder from a normal folder.
        this.overlayIconIndex = CMakeImageIndex.Folder_Gear_Open;
        this.IconIndex = CMakeImageIndex.Folder_Gear_Closed;

        this.ShortName = "Pico SDK Targets";
    }

    public override BrowseNode CreateProperties()
    {
        // Properties are shown under the "SDK Properties" title while reusing the generic CMake
        // project browse object.
        return new PropertyBag(new BrowseObject(this), this.Label, "SDK Properties");
    }

    public class BrowseObject : CMakeProjectNode.BrowseObject
    {
        public BrowseObject(CMakeProjectNode sourceFileItem) : base(sourceFileItem) { }
    }
}
