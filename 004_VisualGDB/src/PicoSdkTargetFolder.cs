/// <summary>
/// Source node with the fixed label "Pico SDK Targets" and gear folder icons, whose properties page
/// is titled "SDK Properties".
/// </summary>
internal class PicoSdkTargetFolder : ProjectSourceItem
{
    public PicoSdkTargetFolder(cr host, wt.ProjectSourceEntry entry)
        : base(host, entry)
    {
        m1 = VisualGDB.CMakeClient.CMakeImageIndex.Folder_Gear_Open;
        k2 = VisualGDB.CMakeClient.CMakeImageIndex.Folder_Gear_Closed;
        u = "Pico SDK Targets";
    }

    public override PropertyBag CreateProperties()
    {
        return new CustomBrowseObject(new BrowseObject(this), m2, "SDK Properties");
    }

    /// <summary>
    /// This nested class hides the inherited BrowseObject name, so the unqualified reference in
    /// CreateProperties resolves to it.
    /// </summary>
    public class BrowseObject : ProjectSourceItem.BrowseObject
    {
        public BrowseObject(ProjectSourceItem sourceFileItem)
            : base(sourceFileItem)
        {
        }
    }
}
