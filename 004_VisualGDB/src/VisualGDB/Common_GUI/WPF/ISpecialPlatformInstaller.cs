/*
 * Installs a platform into a directory on a worker thread, reporting progress.
 */
namespace VisualGDB.Common_GUI.WPF
{

    public interface ISpecialPlatformInstaller
    {
        void InstallFromWorkerThread(string destinationDirectory, ProgressReporter reporter);
    }
}
