/*
 * Installs one toolchain entry from a package catalog and exposes its settings as properties that
 * raise change notifications for a bound UI. Install checks the license flag, the folder and
 * overwrite consent on the calling thread. It then runs the download and setup as a background
 * task, whose completer re-enables the controls and passes its error argument to the InstallFailed
 * handlers. The downloaded package is given an .exe extension, started against the chosen folder
 * and polled for progress until it stops running, then deleted. OpenLicenseUrl opens the entry's
 * license link, switching plain http to https.
 */
using System;
using System.IO;
using System.Threading;
using MeldeTia.Tasks;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.Portable.Dialogs;
using VisualGDB.Backend.Packages;
using DownloadablePackageCatalog = VisualGDB.Backend.Packages.DownloadablePackageCatalog;


public class ToolchainInstaller : ObservableBase
{
    private readonly PortableGUIService _gui;
    private readonly DownloadablePackageCatalog.ToolchainSummary _RegistryEntry;
    /// <summary>
    /// Backing delegate for InstallFailed; the completer in Install calls it after every task
    /// completion.
    /// </summary>
    private Action<Exception> _OnInstallationError;

    private bool _AcceptLicense;
    private string _InstallationFolder;
    private bool _InstallForAllUsers;

    private bool _ControlsEnabled = true;
    private IRunningTask _InstallationTask;
    public ToolchainInstaller(PortableGUIService gui, DownloadablePackageCatalog.ToolchainSummary registryEntry)
    {
        _gui = gui;
        _RegistryEntry = registryEntry;
        // The default folder uses the suggested directory name, falling back to Target; with no
        // suggestion and a Target of "arm-eabi" this gives C:\SysGCC\arm-eabi.
        InstallationFolder = @"C:\SysGCC\" + (registryEntry.SuggestedDirectoryName ?? registryEntry.Target);
    }

    public event Action<Exception> InstallFailed
    {
        add { _OnInstallationError += value; }
        remove { _OnInstallationError -= value; }
    }

    public bool AcceptLicense { get { return _AcceptLicense; } set { _AcceptLicense = value; OnPropertyChanged(nameof(AcceptLicense)); } }
    public string InstallationFolder { get { return _InstallationFolder; } set { _InstallationFolder = value; OnPropertyChanged(nameof(InstallationFolder)); } }
    public bool InstallForAllUsers { get { return _InstallForAllUsers; } set { _InstallForAllUsers = value; OnPropertyChanged(nameof(InstallForAllUsers)); } }
    public bool ControlsEnabled { get { return _ControlsEnabled; } private set { _ControlsEnabled = value; OnPropertyChanged(nameof(ControlsEnabled)); } }
    public IRunningTask InstallationTask { get { return _InstallationTask; } private set { _InstallationTask = value; OnPropertyChanged(nameof(InstallationTask)); } }

    public void Install()
    {
        // The folder is read once, so later edits to InstallationFolder do not change where the
        // background task installs.
        var folder = InstallationFolder;

        if (!AcceptLicense)
            throw new Exception("Please accept the license before starting the installation");

        if (string.IsNullOrEmpty(folder))
            throw new Exception("Please select an installation folder");

        // An existing non-empty folder needs the user's consent; declining ends the call with
        // OperationCanceledException rather than a validation error.
        if (Cleaner.DirectoryHasEntries(folder) && !_gui.MessageBoxes.Ask(folder + " already exists. Do you want to overwrite it?", CommonMessageBoxImageType.Warning))
            throw new OperationCanceledException();

        Directory.CreateDirectory(folder);
        // Stays false until the completer runs, which keeps the settings locked while the task
        // uses them.
        ControlsEnabled = false;
        InstallationTask = _gui.Invoker.RunBackgroundTaskWithInvokedCompleter<bool>(progress =>
        {
          string packageFileName = null;
          try
          {
            progress.ReportProgress(new StatusReport("Downloading toolchain...", -1));
            var itemizedReporter = ProgressReporterFactory.CreateReporter(progress);
            itemizedReporter.ThrowIfCanceled = true;

            packageFileName = PackageInstaller.DownloadFile(_RegistryEntry.BuildURLList(), _RegistryEntry.PackageSize, _RegistryEntry.PackageHash, AppHost.ActionRunner.Settings.Common.Other.DownloadThreads, itemizedReporter, null, null);
            // The package is renamed to end in .exe before it is handed to the installer;
            // packageFileName follows the new name so the finally block deletes the right file.
            if (!packageFileName.EndsWith(".exe", StringComparison.InvariantCultureIgnoreCase))
            {
                var updatedName = Path.ChangeExtension(packageFileName, ".exe");
                File.Move(packageFileName, updatedName);
                packageFileName = updatedName;
            }

            progress.ReportProgress(new StatusReport("Installing toolchain...", -1));
            PackageActionLogger.LogInstallation(new TrackablePackageActionSummary(_RegistryEntry, null), folder, PackageInstallationPhase.Starting);
            using (var inst = new NativeSharedMemory(packageFileName))
            {
                inst.Start(folder, InstallForAllUsers);
                while (inst.IsRunning)
                {
                    // The reading is divided by 1000, so a value of 250 is reported as 0.25.
                    double percentage = inst.GetProgress(1000) / 1000.0;
                    // Cancellation is checked once per 200 ms poll; throwing here leaves the using
                    // block, which disposes the installer object.
                    if (progress.CancelRequested)
                        throw new OperationCanceledException();
                    progress.ReportProgress(new StatusReport("Installing toolchain...", percentage));
                    Thread.Sleep(200);
                }

                var err = inst.Error;
                // A non-null Error after the process stops fails the task with that text, so the
                // Completed entry is logged only on success.
                if (err != null)
                    throw new Exception(err);
            }
            PackageActionLogger.LogInstallation(new TrackablePackageActionSummary(_RegistryEntry, null), folder, PackageInstallationPhase.Completed);

            return true;
           }
           finally
           {
              // Runs on success, failure and cancellation; errors from the delete are swallowed so
              // they cannot replace the original exception.
              try { if(packageFileName != null) File.Delete(packageFileName); } catch {}
           }
        },
        (task, result, error) => { ControlsEnabled = true; _OnInstallationError?.Invoke(error); },
        null);
    }

    public void OpenLicenseUrl()
    {
        var url = _RegistryEntry.PackageLicenseURL;
        if (url.StartsWith("http://"))
            url = url.Replace("http://", "https://");
        PortableGUIService.OpenURLOrDirectory(url);
    }
}
