/*
 * Four file synchronization view modes, with None as the zero default.
 */
namespace VisualGDB.Common_GUI.WPF.Property_pages.Project
{
    public enum FileSynchronizationViewMode
    {
        None,
        CrossToolchainWithSysroot,
        Regular,
        DirectSSH,
    }
}
