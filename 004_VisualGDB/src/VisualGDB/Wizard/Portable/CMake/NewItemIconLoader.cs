namespace VisualGDB.Wizard.Portable.CMake
{
    /// <summary>
    /// Supplies the icons of <see cref="NewItemTypeIcons"/> the way PropertyPageIconProvider
    /// supplies the property page icons: from a layout tree file, with the images under the
    /// ProjectIcons folder.
    /// </summary>
    public class NewItemIconLoader : IconProviderBase
    {
        public const string IconTreePath = "Rules/Layout/NewItemIcons.tree";

        public IconSet CreateIconSet()
        {
            return new IconSet(AppHost.LocateBSPFolder(IconTreePath), AppHost.InstallDirectory + "/ProjectIcons/");
        }
    }
}
