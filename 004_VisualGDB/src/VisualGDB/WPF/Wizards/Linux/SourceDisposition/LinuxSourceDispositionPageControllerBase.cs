/*
 * Works out how a Windows project folder corresponds to a folder on a Linux host, and publishes
 * the result as a FolderMapping layout that the wizard page can display. Each
 * UpdateFolderMappingFor method handles one arrangement: direct SSH, a Linux Samba share, manual
 * paths, file transfer, or a Windows share mounted from Linux. Each records the verified local and
 * remote directories and sets FolderMapping. The two share-based methods also store the mount
 * point they resolved. Setters raise OnPropertyChanged so that bound UI refreshes, and all methods
 * read the protected _RemoteHost.
 */
using System;
using System.Windows;
using System.Linq;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Dialogs;
using ZalmeZa.Commands;
using System.IO;
using Dravidor;
using VisualGDB.Mount_Manager;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;

namespace VisualGDB.WPF.Wizards.Linux.SourceDisposition
{
    class LinuxSourceDispositionPageControllerBase : WizardPageController
    {
        protected RemoteHostSettings _RemoteHost;
        protected string _VSProjectDirectory;
        /// <summary>
        /// The Samba and Windows share methods assign this pair only when resolution succeeds,
        /// while the manual and transfer methods always overwrite it.
        /// </summary>
        protected string _VerifiedLocalDirectory;
        protected string _VerifiedRemoteDirectory;
        DirectSSHHintMode _DirectSSHHint;
        bool _DirectSSHModeSupported;
        FolderMappingVisualizer.MappingLayout _FolderMapping;
        protected bool _SuppressStateVisualization;
        string _RemoteMountPoint;
        string _LocalMountPoint;

        public string HostName => _RemoteHost?.HostName;
        public string WindowsHostName => Environment.MachineName;

        public string ProductName => "VisualGDB";

        /// <summary>
        /// The lifted comparison yields false when _RemoteHost is null, so no host means no
        /// subsystem.
        /// </summary>
        public bool UseLinuxSubsystem => (_RemoteHost?.Transport == TransportType.LinuxSubsystem);

        public enum DirectSSHHintMode
        {
            CMake,
            Kernel
        }

        public DirectSSHHintMode DirectSSHHint
        {
            get => _DirectSSHHint;
            set
            {
                _DirectSSHHint = value;
                OnPropertyChanged(nameof(DirectSSHHint));
            }
        }

        public LegacyWizardPage ToLegacyPage()
        {
            return new LegacyWizardPage(this);
        }

        public bool DirectSSHModeSupported
        {
            get => _DirectSSHModeSupported;
            set
            {
                _DirectSSHModeSupported = value;
                OnPropertyChanged(nameof(DirectSSHModeSupported));
            }
        }

        public FolderMappingVisualizer.MappingLayout FolderMapping
        {
            get => _FolderMapping;
            set
            {
                _FolderMapping = value;
                OnPropertyChanged(nameof(FolderMapping));
            }
        }

        bool _AllowStoringFilesRemotely = true;
        public bool AllowStoringFilesRemotely
        {
            get
            {
                return _AllowStoringFilesRemotely;
            }
            set
            {
                _AllowStoringFilesRemotely = value;
                OnPropertyChanged(nameof(AllowStoringFilesRemotely));
            }
        }

        protected LinuxSourceDispositionPageControllerBase(UIElement control, string title) : base(control, title)
        {
        }

        /// <summary>
        /// Any dialog result other than Ignore throws OperationCanceledException, so a caller
        /// continues past this call only when the user chose to ignore the failed check.
        /// </summary>
        protected void ShowMappingValidationErrorForm(string[] log)
        {
            var form = new MappingValidationDialog("Path Mapping Validation Failed", "VisualGDB has attempted to test your folder mapping by creating a temporary file and accessing it from Linux.", null, null, log, null, new string[0]);
            if (form.ShowDialogTracked() != DialogResult.Ignore)
                throw new OperationCanceledException();
        }

        protected void UpdateFolderMappingForDirectAccess(string directory)
        {
            FolderMapping = new FolderMappingVisualizer.MappingLayout(_RemoteHost, "Visual Studio", directory, FolderMappingVisualizer.MappingMode.SCPDirect);
        }

        /// <summary>
        /// Starts from the current LocalMountPoint, which is passed by ref so the resolver can use
        /// or replace it. The finally block writes the outcome back even when the error dialog
        /// throws.
        /// </summary>
        protected void UpdateFolderMappingForSambaShare(FolderValidationMode mode, string linuxPath)
        {
            var log = new LogCollector();

            var localMountPoint = LocalMountPoint;
            try
            {
                SharedUnixFolder parentShare;
                if (MountPointResolver.TryMapLinuxPathToWindows(_RemoteHost, linuxPath, ref localMountPoint, mode == FolderValidationMode.ValidateAndThrow, out parentShare, new OutputLineHandler(log.AddLine)))
                {
                    _VerifiedLocalDirectory = localMountPoint;
                    _VerifiedRemoteDirectory = linuxPath;

                    try
                    {
                        // Assumes linuxPath begins with the share's folder, for example
                        // "/home/user/proj/src" under share "/home/user" gives "proj/src". A
                        // shorter path makes Substring throw, and the catch then shows the
                        // exception in the layout.
                        string subfolder = linuxPath.Substring(parentShare.FolderPath.Length).TrimStart('/');
                        string networkDrive = parentShare.LocalNetworkDrive;
                        // With no mapped drive letter, the share is shown by its UNC path built
                        // from the host name and the share name.
                        if (string.IsNullOrEmpty(networkDrive))
                            networkDrive = $@"\\{_RemoteHost.HostName}\{parentShare.ShareName}";

                        FolderMapping = new FolderMappingVisualizer.MappingLayout(_RemoteHost, networkDrive, parentShare.FolderPath, subfolder, FolderMappingVisualizer.MappingMode.SharedLin);
                    }
                    catch (Exception ex)
                    {
                        FolderMapping = new FolderMappingVisualizer.MappingLayout(ex);
                    }
                }
                else
                {
                    // Cleared before the possible throw so that the finally block stores null
                    // rather than a stale mount point.
                    localMountPoint = null;
                    if (mode == FolderValidationMode.ValidateAndThrow)
                        ShowMappingValidationErrorForm(log.AllOutput);
                    FolderMapping = new FolderMappingVisualizer.MappingLayout(_RemoteHost, null, linuxPath, FolderMappingVisualizer.MappingMode.None);
                }
            }
            finally
            {
                LocalMountPoint = localMountPoint;
            }
        }

        /// <summary>
        /// Replaces every occurrence of the macro with the Unix-style form of vsProjectDir. The
        /// path is returned unchanged when vsProjectDir is null.
        /// </summary>
        public static string ExpandUnixStyleProjectDir(string remotePath, string vsProjectDir)
        {
            if (remotePath.Contains("$(ProjectDirUnixStyle)") && vsProjectDir != null)
                remotePath = remotePath.Replace("$(ProjectDirUnixStyle)", BuildLogSink.WinPathToUnix(vsProjectDir));
            return remotePath;
        }

        /// <summary>
        /// The verified pair is assigned before validation, so it is kept even if the dialog
        /// cancels. Validation runs only in ValidateAndThrow mode, and on failure the resolver's
        /// log gets extra lines reminding the user to connect both paths themselves.
        /// </summary>
        protected void UpdateFolderMappingForManualMode(FolderValidationMode mode, string windowsDir, string linuxDir)
        {
            var log = new LogCollector();
            _VerifiedLocalDirectory = windowsDir;
            _VerifiedRemoteDirectory = linuxDir;
            if (mode == FolderValidationMode.ValidateAndThrow && !MountPointResolver.ValidateManualMapping(_RemoteHost, _VerifiedLocalDirectory, _VerifiedRemoteDirectory, new OutputLineHandler(log.AddLine)))
            {
                log.AddLine("");
                log.AddLine("Note that in the manual mode you need to connect the following paths yourself:");
                log.AddLine("Local path: " + _VerifiedLocalDirectory);
                log.AddLine("Remote path: " + _VerifiedRemoteDirectory);
                log.AddLine("");
                log.AddLine("Please refer to Linux documentation for details or select an automatic mode.");
                ShowMappingValidationErrorForm(log.AllOutput);
            }
            FolderMapping = new FolderMappingVisualizer.MappingLayout(_RemoteHost, windowsDir, linuxDir, FolderMappingVisualizer.MappingMode.Manual);
        }

        /// <summary>
        /// Nothing is validated here. The layout shows effectiveLinuxDir, while
        /// _VerifiedRemoteDirectory records linuxDir.
        /// </summary>
        protected void UpdateFolderMappingForTransferMode(string windowsDir, string effectiveLinuxDir, string linuxDir)
        {
            var log = new LogCollector();
            _VerifiedLocalDirectory = windowsDir;
            _VerifiedRemoteDirectory = linuxDir;
            FolderMapping = new FolderMappingVisualizer.MappingLayout(_RemoteHost, windowsDir, effectiveLinuxDir, FolderMappingVisualizer.MappingMode.SCP);
        }

        protected void UpdateFolderMappingForWindowsShare(FolderValidationMode mode, string windowsDir)
        {
            var log = new LogCollector();

            // The current RemoteMountPoint seeds the resolver through ref, and the finally block
            // stores whatever it ends up as, including null on failure.
            var ps = RemoteMountPoint;

            try
            {
                SharedWindowsFolder parentShare;
                if (MountPointResolver.TryMapWindowsPathToLinux(_RemoteHost, windowsDir, ref ps, mode == FolderValidationMode.ValidateAndThrow, out parentShare, new OutputLineHandler(log.AddLine)))
                {
                    _VerifiedRemoteDirectory = ps;
                    _VerifiedLocalDirectory = windowsDir;

                    try
                    {
                        // For example, windowsDir "C:\Projects\App" under share "C:\Projects"
                        // gives subfolder "App".
                        string subfolder = windowsDir.Substring(parentShare.FolderPath.Length).TrimStart('\\');
                        // Cuts the subfolder's length off the end of the Linux path and drops the
                        // trailing slash, so "/mnt/projects/App" becomes "/mnt/projects". This
                        // works by character count, because each separator is one character on
                        // both sides.
                        string basePath = ps.Substring(0, ps.Length - subfolder.Length).TrimEnd('/');
                        FolderMapping = new FolderMappingVisualizer.MappingLayout(_RemoteHost, parentShare.FolderPath, basePath, subfolder, FolderMappingVisualizer.MappingMode.SharedWin);
                    }
                    catch (Exception ex)
                    {
                        FolderMapping = new FolderMappingVisualizer.MappingLayout(ex);
                    }
                }
                else
                {
                    ps = null;
                    if (mode == FolderValidationMode.ValidateAndThrow)
                        ShowMappingValidationErrorForm(log.AllOutput);
                    FolderMapping = new FolderMappingVisualizer.MappingLayout(_RemoteHost, windowsDir, null, FolderMappingVisualizer.MappingMode.None);
                }
            }
            finally
            {
                RemoteMountPoint = ps;
            }
        }

        /// <summary>
        /// ScanDatabaseSilently passes false to the resolver and never shows a dialog.
        /// ValidateAndThrow passes true, and a failure shows the log dialog, which may cancel.
        /// </summary>
        protected enum FolderValidationMode
        {
            ScanDatabaseSilently,
            ValidateAndThrow,
        }

        public string RemoteMountPoint
        {
            get => _RemoteMountPoint;
            set
            {
                _RemoteMountPoint = value;
                OnPropertyChanged(nameof(RemoteMountPoint));
            }
        }

        public string LocalMountPoint
        {
            get => _LocalMountPoint;
            set
            {
                _LocalMountPoint = value;
                OnPropertyChanged(nameof(LocalMountPoint));
            }
        }
    }
}
