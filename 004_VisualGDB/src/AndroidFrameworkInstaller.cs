using System.IO;
using System.Windows.Forms;
using VisualGDB;
using VisualGDB.Android.Frameworks;

/// <summary>
/// Installing Android frameworks into the frameworks folder of a catalog: the "(install more
/// Android frameworks)" entry of the Android wizard's framework list.
/// </summary>
internal static class AndroidFrameworkInstaller
{
    /// <summary>
    /// Lets the user pick the folder of a framework (the folder with its definition file) and
    /// copies it into the catalog's folder. True when a framework was copied, so the list is read
    /// again.
    /// </summary>
    public static bool InstallFramework(AndroidFrameworkCatalog catalog)
    {
        using (FolderBrowserDialog dlg = new FolderBrowserDialog { Description = "Select the folder of the Android framework to install" })
        {
            if (dlg.ShowDialog() != DialogResult.OK)
                return false;
            string target = Path.Combine(catalog.Directory, Path.GetFileName(dlg.SelectedPath.TrimEnd('\\', '/')));
            Cleaner.CopyDirectoryTree(dlg.SelectedPath, target, null);
            return true;
        }
    }
}
