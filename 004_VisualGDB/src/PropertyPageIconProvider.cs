/// <summary>
/// Builds an icon set from the tree file found by AppHost.LocateBSPFolder and the ProjectIcons
/// folder under the install directory.
/// </summary>
public class PropertyPageIconProvider : IconProviderBase
{
    public const string IconTreePath = "Rules/Layout/PropertyPageIcons.tree";

    public IconSet CreateIconSet()
    {
        return new IconSet(AppHost.LocateBSPFolder(IconTreePath), AppHost.InstallDirectory + "/ProjectIcons/");
    }
}
