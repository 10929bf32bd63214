/*
 * Prepares Android apps and standalone native executables for remote debugging over adb. Each
 * public entry point wraps a private worker in _ExecuteAction, which puts a device-location stage
 * first and fixes _PreferredDevice on first use. It then hands the worker a LaunchProgress whose
 * adb client and stage list drive the work. For apps, _FindInstancesAndLaunch inspects running
 * processes and decides between relaunching and attaching, then _LaunchAndAttach installs the APK,
 * mirrors device files into a local cache, starts the app and a debug server, forwards TCP ports
 * and returns a LaunchResult. The manifest data, settings and chosen device are instance state
 * shared by all of these steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Legacy;
using ZalmeZa.Commands;
using VisualGDB;
using VisualGDB.Add_In;
using VisualGDB.Android;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Build;
using AppProcessExecutableType = VisualGDB.Backend.Subsystems.Debugging.AppProcessExecutableType;

internal partial class AndroidLauncher
{
    /// <summary>
    /// Path of the saved project settings file; _FindInstancesAndLaunch writes a remembered
    /// attach/relaunch choice back to it, but only when both this and _ProjectSettings are set.
    /// </summary>
    private string _ProjectFileName;
    /// <summary>
    /// Null for launchers built from a bare project directory or a quick-debug preset; reads inside
    /// this class use ?. or a null check, except where it is passed on to project-based device
    /// lookup.
    /// </summary>
    private VisualGDBProjectSettings2 _ProjectSettings;
    private AndroidDebugSubsystemSettings _AndroidSettings;
    /// <summary>
    /// Parsed manifest giving the package name, main activity, debuggable flag and permissions. It
    /// stays null only when the first constructor ran with noDevice and the manifest file is
    /// missing; HasManifest reports that case.
    /// </summary>
    private ManifestActivityReader _APKFile;
    /// <summary>
    /// Device chosen for this launcher. Once it is set, _InitializeDevice and _SelectDevice leave
    /// it unchanged, so every later action on the same instance targets the same device;
    /// StartDebugSession overwrites it directly.
    /// </summary>
    private AdbClient.Device _PreferredDevice;
    private string _Adb;
    private string _ProjectDir;
    /// <summary>
    /// First library directory reported by the APK locator, or null. It serves as the last fallback
    /// root for local symbols and as the library root in _CheckProjectABI.
    /// </summary>
    private string _AltLibraryDirectory;
    /// <summary>
    /// Local directory whose *.apk files _UploadPackage chooses from.
    /// </summary>
    private string _BinaryDir;
    /// <summary>
    /// Non-null only in quick-debug mode, where an existing APK is debugged without a project; many
    /// branches below switch on it.
    /// </summary>
    private AndroidQuickDebugPreset _QuickDebugPreset;
    /// <summary>
    /// APK contents parsed with aapt. Only the preset constructor sets it, and it is used to find
    /// per-ABI native binaries inside the APK.
    /// </summary>
    private ApkInspector _APKInfo;
    private readonly GdbLogSink _LogSink;

    /// <summary>
    /// Used for both the local and the remote server port when the corresponding setting is 0.
    /// </summary>
    public const int DefaultPort = 5039;
    /// <summary>
    /// With LLDB a second port pair sits this far above the main one, so local port 5039 gives
    /// control port 5049.
    /// </summary>
    public const int PortOffset = 10;

    /// <summary>
    /// Raised before installation with the device serial and the APK path; a handler can set the
    /// ref flag to skip installing.
    /// </summary>
    public event PreInstallHandler PreInstallCheck;
    /// <summary>
    /// Raised after each activity start attempt with the device serial and the outcome; on failure
    /// it fires before the exception is thrown.
    /// </summary>
    public event MainActivityHandler MainActivityLaunched;

    /// <summary>
    /// Builds a launcher from a project launch context and requires Android debug settings. The
    /// binary directory is resolved through the build environment's variable expansion, then the
    /// manifest is read. With noDevice a missing manifest is tolerated, but a missing adb is not.
    /// The log sink is taken only when info is a DebugLaunchContext.
    /// </summary>
    public AndroidLauncher(PathSegments info, bool noDevice = false)
    {
        _ProjectFileName = info.ProjectSettings.SavedFileName;
        _ProjectDir = info.ProjectDirectory;
        _ProjectSettings = info.ProjectSettings;
        ApkLocator locator = info.ApkLocator;
        string[] libraryDirs = locator?.GetLibraryDirectories(info);
        _AltLibraryDirectory = libraryDirs?.FirstOrDefault();
        _AndroidSettings = info.ProjectSettings.Debug as AndroidDebugSubsystemSettings;
        if (_AndroidSettings == null)
            throw new Exception("Android project launcher requires an Android project");
        _BinaryDir = info.BuildEnv.ExpandVariables(info.ApkLocator.BinaryDirectory);
        _ReadManifest(info.ApkLocator.GetManifestPath(info.BuildEnv), noDevice);
        _LogSink = (info as DebugLaunchContext)?.LogSink;
    }

    public bool HasManifest { get { return _APKFile != null; } }

    /// <summary>
    /// Loads the manifest when the file exists, and otherwise throws unless noDevice is set. In
    /// every case it then requires adb to exist, so any constructor that gets past this call has
    /// _Adb pointing at an existing file.
    /// </summary>
    void _ReadManifest(string manifest, bool noDevice = false)
    {
        if (manifest != null && File.Exists(manifest))
            _APKFile = new ManifestActivityReader(manifest, false);
        else if (!noDevice)
            throw new Exception("Android manifest " + manifest + " does not exist!");

        _Adb = SdkTools.AdbPath;
        if (!File.Exists(_Adb))
            throw new Exception(_Adb + " does not exist!");
    }

    /// <summary>
    /// Builds a launcher for a project directory whose Android subdirectory name comes from the
    /// integration settings. The binary directory is its bin folder, default debug settings are
    /// used and _ProjectSettings stays null.
    /// </summary>
    public AndroidLauncher(object info, string projectDir)
    {
        _ProjectDir = projectDir + "\\" + AppHost.ActionRunner.Settings.Android.Integration.VSAndroidDirectoryName;
        _BinaryDir = Path.Combine(_ProjectDir, "bin");
        _AndroidSettings = new AndroidDebugSubsystemSettings();
        _ReadManifest(Path.Combine(_ProjectDir, "AndroidManifest.xml"));
    }

    /// <summary>
    /// Quick-debug constructor that takes everything from an existing APK. _ProjectDir is set to
    /// the APK file path itself, and the manifest comes from the document aapt extracts, so adb and
    /// aapt must both exist before anything is parsed.
    /// </summary>
    public AndroidLauncher(AndroidQuickDebugPreset preset, AndroidDebugSubsystemSettings androidSettings)
    {
        _ProjectDir = preset.APKFile;
        _BinaryDir = Path.GetDirectoryName(preset.APKFile);
        _AndroidSettings = androidSettings;

        _Adb = SdkTools.AdbPath;
        if (!File.Exists(_Adb))
            throw new Exception(_Adb + " does not exist!");

        var aapt = SdkTools.AaptPath;

        if (!File.Exists(aapt))
            throw new Exception("Cannot locate aapt.exe in " + AppHost.ActionRunner.Settings.Android.Tools.SDKPath + "!");

        _APKInfo = new ApkInspector(preset.APKFile, aapt);
        _QuickDebugPreset = preset;
        _APKFile = new ManifestActivityReader(_APKInfo.ManifestDocument, false);
    }

    /// <summary>
    /// Runs one action inside the staged launch machinery. The stage list is shifted one place so
    /// that LocateDevice always comes first; for example, (InstallApk, LaunchApp) becomes
    /// (LocateDevice, InstallApk, LaunchApp). Before the action runs, the preferred device is
    /// resolved once and selected on the progress's adb client, so actions can use progress.device
    /// directly.
    /// </summary>
    private _ReturnType _ExecuteAction<_ReturnType>(LaunchStep<_ReturnType> action, List<string> logLines, string waitingForDevicesMessage, params LaunchStage[] stages)
    {
        var allStages = new LaunchStage[stages.Length + 1];
        stages.CopyTo(allStages, 1);
        allStages[0] = LaunchStage.LocateDevice;

        return _RunLaunchStages<_ReturnType>(_Adb, progress =>
        {
            _InitializeDevice(progress);
            progress.device.SelectedDevice = _PreferredDevice;
            return action(progress);
        }, logLines, waitingForDevicesMessage, allStages);
    }

    /// <summary>
    /// Resolves the device from project settings only on the first call; later calls keep the
    /// earlier choice.
    /// </summary>
    void _InitializeDevice(LaunchProgress progress)
    {
        if (_PreferredDevice != null)
            return;
        _PreferredDevice = _GetDeviceByNameFromProjectSettings(progress, _ProjectSettings, null);
    }

    /// <summary>
    /// Performs the same one-time resolution as _InitializeDevice, but as a standalone staged run
    /// with its own device-search message.
    /// </summary>
    private void _SelectDevice(List<string> logLines = null)
    {
        if (_PreferredDevice != null)
            return;

        _PreferredDevice = _RunLaunchStages<AdbClient.Device>(_Adb, _GetDeviceFromProject, logLines, "Finding Android devices...", new[] { LaunchStage.LocateDevice });
    }

    /// <summary>
    /// Chooses the APK, installs it and recovers from a certificate mismatch. Outside quick-debug
    /// mode the APK is picked from _BinaryDir; in quick-debug mode the preset's APK is used. Every
    /// path either returns null or throws, and a cancelled choice surfaces as
    /// OperationCanceledException.
    /// </summary>
    object _UploadPackage(LaunchProgress progress, TriState isDebugGradleBuild, bool ignoreDuplicateSignatures)
    {
        string apkName = null;
        if (_QuickDebugPreset == null)
        {
            List<string> apkFilesToInstall = new List<string>();

            var data = Directory.GetFiles(_BinaryDir, "*.apk");
            foreach (var apk in data)
            {
                // Unaligned APKs never become candidates; ToLower makes this suffix check
                // case-insensitive.
                if (!Path.GetFileName(apk).ToLower().EndsWith("-unaligned.apk"))
                    apkFilesToInstall.Add(apk);
            }

            if (apkFilesToInstall.Count == 1)
                apkName = apkFilesToInstall[0];
            else
            {
                if (apkFilesToInstall.Count == 0)
                    throw new DebugSessionException("No APK files were found in the binary directory. Please build the project first.");

                // callback means the user must pick from a dialog. It stays true unless a single
                // debug APK can be identified automatically; for example, app-debug.apk plus
                // app-release.apk in a debug build selects app-debug.apk without asking.
                bool callback = true;
                if (isDebugGradleBuild == TriState.True)
                {
                    int numDebuggable = 0;
                    foreach (string apk in apkFilesToInstall)
                    {
                        if (apk.EndsWith("debug.apk"))
                        {
                            apkName = apk;
                            numDebuggable++;
                        }
                    }
                    // Exactly one file ending in debug.apk settles the choice. With two or more,
                    // apkName holds the last one, but the name-based lookup below or the dialog
                    // still decides.
                    if (numDebuggable == 1)
                        callback = false;

                    if (callback)
                    {
                        var gradle = _ProjectSettings?.Build as AndroidGradleBuildSubsystemSettings;
                        if (gradle != null)
                        {
                            string suffix = gradle.GradleFlavorOverride;
                            if (!string.IsNullOrEmpty(suffix))
                                suffix += "-";

                            // The expected name is <AppSubdirectory>-[flavor-]debug.apk: app with
                            // flavor free gives app-free-debug.apk, and an empty flavor gives
                            // app-debug.apk. The comparison ignores case.
                            string debugApkName = gradle.AppSubdirectory + "-" + suffix + "debug.apk";

                            try
                            {
                                string debuggableFile = ArrayComparer.FirstOrDefaultWhere<string>(apkFilesToInstall, f => StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetFileName(f), debugApkName) == 0, null);
                                if (debuggableFile != null)
                                {
                                    apkName = debuggableFile;
                                    callback = false;
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                if (callback)
                    apkName = ((IGuiThreadInvoker)progress.progressReporter).InvokeGUIAction(() => SelectApkForm.SelectApk(apkFilesToInstall));
            }

            if (apkName == null)
                throw new OperationCanceledException();
        }
        else
        {
            apkName = _QuickDebugPreset.APKFile;
        }

        // A handler may report this APK as already deployed on the device; the install stage is
        // then marked skipped and nothing is pushed.
        if (PreInstallCheck != null)
        {
            bool skipInstallation = false;

            PreInstallCheck(_PreferredDevice.Serial, apkName, ref skipInstallation);

            if (skipInstallation)
            {
                progress.progressReporter.AppendLogLine("This package file has already been deployed on this device. Skipping deployment.");
                progress.SkipStage(LaunchStage.InstallApk);
                return null;
            }
        }

        // The install stage is marked before adb installs the package; the error string from a
        // failed install selects the handling below.
        progress.CompleteStage(LaunchStage.InstallApk);
        string extraFlags = (_ProjectSettings?.Debug as AndroidDebugSubsystemSettings)?.ExtraInstallFlags;

        string error;
        if (progress.device.Install(apkName, extraFlags, out error))
            return null;
        // A signature clash can be resolved by uninstalling the existing package and installing
        // once more. This happens automatically when ignoreDuplicateSignatures is set, or
        // otherwise after the user agrees. If the second install fails, its error falls through to
        // the mapping below.
        if (error == "INSTALL_PARSE_FAILED_INCONSISTENT_CERTIFICATES")
        {
            if (ignoreDuplicateSignatures || ((IGuiThreadInvoker)progress.progressReporter).InvokeGUIAction(() => Dialogs2.AskYesNo("A package with the same name and a different certificate is already installed. Do you want VisualGDB to try removing the previous instance?")))
            {
                if (!progress.device.Uninstall(_APKFile.PackageName))
                    throw new Exception("APK Uninstallation failed");
                if (progress.device.Install(apkName, extraFlags, out error))
                    return null;
            }
        }
        // Known install errors get specific messages; any other error text is embedded verbatim in
        // the generic failure message.
        if (error == "INSTALL_FAILED_OLDER_SDK")
            throw new DebugSessionException("Cannot install the app. The Android version on your device/simulator is too old. Please select a different device/simulator.");
        if (error == "INSTALL_PARSE_FAILED_INCONSISTENT_CERTIFICATES")
            throw new DebugSessionException("A package with the same name and a different certificate is already installed. Please remove the app from the device first.");
        throw new Exception("APK Installation failed (" + error + ")");
    }

    public string PackageName { get { return _APKFile.PackageName; } }

    /// <summary>
    /// Uninstalls the manifest's package. The stage is marked first, so progress shows it even if
    /// the call throws.
    /// </summary>
    private bool _UninstallApk(LaunchProgress progress)
    {
        progress.CompleteStage(LaunchStage.UninstallApp);
        if (!progress.device.Uninstall(_APKFile.PackageName))
            throw new Exception("APK Uninstallation failed");
        return true;
    }

    /// <summary>
    /// Starts the app without debugging; an explicit activity wins, and otherwise the manifest's
    /// main activity is used.
    /// </summary>
    object _LaunchAppSimple(LaunchProgress progress, string mainActivity)
    {
        progress.CompleteStage(LaunchStage.LaunchApp);
        if (!progress.device.StartActivity(_APKFile.PackageName, !string.IsNullOrEmpty(mainActivity) ? mainActivity : _APKFile.MainActivity, false, null))
        {
            if (MainActivityLaunched != null)
                MainActivityLaunched(_PreferredDevice.Serial, false);
            throw new Exception("Failed to start the main activity");
        }
        if (MainActivityLaunched != null)
            MainActivityLaunched(_PreferredDevice.Serial, true);
        return null;
    }

    /// <summary>
    /// Determines whether the project is an Android debug build, then installs the APK with that
    /// flag. The flag becomes True or False only when the settings file exists, loads and has
    /// Android build settings. Any failure leaves it Unknown, which stops _UploadPackage from
    /// auto-picking a debug APK.
    /// </summary>
    public void ReadDebugMode(ProjectSettingsFileInfo projectInfo)
    {
        TriState isDebugGradleBuild = TriState.Unknown;
        try
        {
            if (projectInfo.SettingsFileExists)
            {
                VisualGDBProjectSettings2 project = VisualGDB.VisualGDBProjectSettings2.Load(projectInfo);
                if (project != null && project.Build is VisualGDB.Backend.Subsystems.Build.AndroidBuildSubsystemSettings)
                {
                    if (SettingsCaster.Cast<VisualGDB.Backend.Subsystems.Build.AndroidBuildSubsystemSettings>(project.Build).IsDebugConfiguration)
                        isDebugGradleBuild = TriState.True;
                    else
                        isDebugGradleBuild = TriState.False;
                }
            }
        }
        catch
        {
        }

        _ExecuteAction<object>(p => _UploadPackage(p, isDebugGradleBuild, false), null, null, LaunchStage.InstallApk);
    }

    public void UninstallPackage()
    {
        _ExecuteAction<bool>(_UninstallApk, null, null, LaunchStage.UninstallApp);
    }

    /// <summary>
    /// Reads the startup activity from the project's debug settings, ignoring any load failure, and
    /// launches the app. A null or empty value falls back to the manifest's main activity in
    /// _LaunchAppSimple.
    /// </summary>
    public void ReadStartupActivity(ProjectSettingsFileInfo projectInfo)
    {
        string startupActivity = null;
        try
        {
            var debugSettings = SettingsCaster.Cast<AndroidDebugSubsystemSettings>(VisualGDB.VisualGDBProjectSettings2.Load(projectInfo).Debug);
            if (!string.IsNullOrEmpty(debugSettings.StartupActivity))
                startupActivity = debugSettings.StartupActivity;
        }
        catch
        {
        }

        _ExecuteAction<object>(p => _LaunchAppSimple(p, startupActivity), null, null, LaunchStage.LaunchApp);
    }

    /// <summary>
    /// Installs and starts the app in one staged run; Deploy discards the returned 0.
    /// </summary>
    public void Deploy(TriState isDebugGradleBuild, string mainActivity, List<string> logLines)
    {
        _ExecuteAction<int>(p =>
        {
            _UploadPackage(p, isDebugGradleBuild, false);
            _LaunchAppSimple(p, mainActivity);
            return 0;
        }, logLines, null, LaunchStage.InstallApk, LaunchStage.LaunchApp);
    }

    /// <summary>
    /// Compares two files byte by byte; it is used to find which ABI's library is installed on the
    /// device. Different lengths return false before any reading; otherwise both files are loaded
    /// whole into memory. FileShare.ReadWrite lets files that other processes hold open still be
    /// read.
    /// </summary>
    public static bool FilesAreEqual(string fname1, string fname2)
    {
        using (FileStream fs1 = File.Open(fname1, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            using (FileStream fs2 = File.Open(fname2, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Check if the two files are of the same length
                if (fs1.Length != fs2.Length)
                    return false;

                // Create a byte array to hold contents
                byte[] file1Contents = new byte[fs1.Length];
                byte[] file2Contents = new byte[fs1.Length];

                // Fill byte arrays
                fs1.Read(file1Contents, 0, (int)fs1.Length);
                fs2.Read(file2Contents, 0, (int)fs2.Length);

                // Iterate through byte arrays
                for (int i = 0; i < file1Contents.Length; i++)
                {
                    if (file1Contents[i] != file2Contents[i])
                        return false;
                }

                return true;
            }
        }
    }

    /// <summary>
    /// Core of app debugging, run after the process search. It kills stale processes, installs the
    /// APK, finds the app directory and ABI, mirrors device files into the cache, and picks a
    /// linker workaround. It then locates the on-device library directory and debug server, starts
    /// the app, waits for its process, starts the server or the launcher client, forwards ports and
    /// fills a LaunchResult.
    /// </summary>
    private LaunchResult _LaunchAndAttach(LaunchProgress progress, ProcessSearchResult processes, LaunchOptions options)
    {
        // Quick-debug mode has no local binary directory, so this check applies only to project
        // launches.
        if (_QuickDebugPreset == null && !Directory.Exists(_BinaryDir))
            throw new FileNotFoundException(_BinaryDir + " does not exist! Please build your project first!", _BinaryDir);

        AdbClient adb = progress.device;
        // A running gdbserver is always stopped, but a running app is stopped only when relaunch
        // was chosen, because attaching needs it alive.
        List<AdbClient.ProcessInfo> processesToKill = new List<AdbClient.ProcessInfo>();
        if (processes.MainProcess != null)
            processesToKill.Add(processes.MainProcess);
        if (processes.AppProcess != null && processes.Relaunch)
            processesToKill.Add(processes.AppProcess);

        // The manifest must be debuggable unless the caller allows otherwise, and it must request
        // INTERNET whenever the launcher path is used.
        if (!_APKFile.IsDebuggable && !options.AllowNonDebuggable)
            throw new DebugSessionException("The AndroidManifest.xml file does not contain the \"debuggable\" attribute");

        if (options.UseLauncher && !_APKFile.UsesPermission("android.permission.INTERNET"))
            throw new Exception("The AndroidManifest.xml is missing the 'android.permission.INTERNET' permission required to launch gdbserver.");

        // The app is started when none is running, when relaunch was chosen, and always with the
        // launcher. Otherwise the install and launch stages are marked skipped and the running
        // process is attached to.
        bool launchApp = processes.AppProcess == null || processes.Relaunch || options.UseLauncher;
        if (!launchApp)
        {
            progress.SkipStage(LaunchStage.InstallApk);
            progress.SkipStage(LaunchStage.LaunchApp);
        }

        progress.CompleteStage(LaunchStage.CheckUserId);
        // A shell uid of 0 means root. In that case processes are killed and gdbserver is started
        // without a package name; otherwise the package name is passed along.
        int userId = adb.GetShellUid();
        if (userId == -1)
            throw new Exception("Cannot query user ID on the Android device");
        bool isRoot = userId == 0;

        progress.CompleteStage(LaunchStage.StopPrevious);
        // With the launcher the package is force-stopped even when no matching process was found.
        if (options.UseLauncher)
            adb.RunInEnvironment("am", "force-stop " + _APKFile.PackageName, null, null, adb.SelectedDevice.Serial, null);

        if (processesToKill.Count == 0)
        {
            progress.progressReporter.SkipCurrentTask();
        }
        else
        {
            // Each pass force-stops the package, kills every recorded PID, re-lists processes and
            // collects any PID still present. For the first 10 seconds it retries every 200 ms;
            // after that each failure shows Abort/Retry/Ignore. Abort cancels. Retry makes one
            // more pass, and because startTime is never reset, it asks again at once if that pass
            // also fails. Ignore continues with the processes still alive.
            DateTime startTime = DateTime.Now;
            while (true)
            {
                adb.RunInEnvironment("am", "force-stop " + _APKFile.PackageName, null, null, adb.SelectedDevice.Serial, null);
                foreach (var process in processesToKill)
                    adb.KillProcess(process.ProcessId, isRoot ? null : _APKFile.PackageName);

                Dictionary<int, bool> killedPids = new Dictionary<int, bool>();
                foreach (var process in processesToKill)
                    killedPids[process.ProcessId] = true;

                List<AdbClient.ProcessInfo> failedProcesses = new List<AdbClient.ProcessInfo>();
                List<AdbClient.ProcessInfo> runningProcesses = progress.device.GetProcesses();
                if (runningProcesses == null)
                    throw new Exception("Failed to query Android process list");
                foreach (var process in runningProcesses)
                    if (killedPids.ContainsKey(process.ProcessId))
                        failedProcesses.Add(process);

                if (failedProcesses.Count == 0)
                    break;

                if ((DateTime.Now - startTime).TotalSeconds < 10)
                {
                    Thread.Sleep(200);
                    continue;
                }

                DialogResult result = ((IGuiThreadInvoker)progress.progressReporter).InvokeGUIAction(() => MessageBox.Show("Failed to kill the following Android processes:\r\n" + string.Join("\r\n", ArrayComparer.SelectWhereToArray<AdbClient.ProcessInfo, string>(failedProcesses, p => string.Format("\t[{0}] {1}", p.ProcessId, p.Name), null)) + "\r\nIf nothing helps, please restart your device.", "VisualGDB", MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Hand));
                if (result == DialogResult.Abort)
                    throw new OperationCanceledException();
                if (result == DialogResult.Retry)
                    continue;
                break;
            }
        }

        // Installs only when the app will be launched, the preset does not skip deployment and the
        // caller has not declared the package installed. AllowUninstall is passed as
        // ignoreDuplicateSignatures, so a certificate clash is then resolved without asking.
        if (launchApp && (_QuickDebugPreset == null || !_QuickDebugPreset.SkipDeployment) && !options.PackageInstalled)
            _UploadPackage(progress, options.DebugMode, options.AllowUninstall);
        else
            progress.progressReporter.SkipCurrentTask();

        progress.CompleteStage(LaunchStage.DetectAppDirectory);
        string appDirectory = null;

        // The default install location is /data/data/<package>; otherwise the device is asked, and
        // a null answer falls back to that same default.
        if (_AndroidSettings.UseDefaultInstallDir)
            appDirectory = "/data/data/" + _APKFile.PackageName;
        else
            appDirectory = adb.GetWorkingDirectory(_APKFile.PackageName);

        if (appDirectory == null)
            appDirectory = "/data/data/" + _APKFile.PackageName;

        progress.LogMessage("Using app directory: " + appDirectory);

        progress.CompleteStage(LaunchStage.RetrieveAbi);
        // Reads the ABI from ro.product.cpu.abi and assumes armeabi if it cannot be read; a
        // non-empty EABIOverride setting replaces either value.
        string abi = adb.GetProp("ro.product.cpu.abi");

        if (abi == null)
        {
            abi = "armeabi";
            progress.LogMessage("Failed to detect device EABI. Defaulting to " + abi);
        }
        else
            progress.LogMessage("Detected device EABI: " + abi);

        if (!string.IsNullOrEmpty(_AndroidSettings.EABIOverride))
        {
            abi = _AndroidSettings.EABIOverride;
            progress.LogMessage("Overriding detected EABI to " + abi);
        }

        // The SDK level and ABI key the local device cache; the app_process names depend on the
        // ABI and the requested executable type.
        string sdkVersion = adb.GetProp("ro.build.version.sdk");
        string appProcessName, alternateAppProcessName;
        _GetAppProcessNames(options.ProcessType, abi, out appProcessName, out alternateAppProcessName);

        progress.CompleteStage(LaunchStage.SyncLibraries);
        // Fetches app_process under the primary name; if that throws, the alternate name is
        // fetched, and any failure there propagates.
        DeviceCache cache = new DeviceCache(_PreferredDevice.Serial, abi, sdkVersion);
        try
        {
            cache.EnsureFileDownloaded("/system/bin/" + appProcessName, adb);
        }
        catch
        {
            cache.EnsureFileDownloaded("/system/bin/" + alternateAppProcessName, adb);
        }
        _DownloadSystemLibraries(adb, abi, cache);

        // The default enum value means auto-detect. LLDB sessions disable the workaround;
        // otherwise the stored device/toolchain record decides, possibly after a test run.
        AndroidDebugSubsystemSettings.LinkerWorkaroundMode workaroundMode = _AndroidSettings.SharedLibraryBreakpointWorkaroundMode;
        if (workaroundMode == default(AndroidDebugSubsystemSettings.LinkerWorkaroundMode))
        {
            if (options.UseLldb)
                workaroundMode = AndroidDebugSubsystemSettings.LinkerWorkaroundMode.Disabled;
            else
            {
                bool requiresRunAs;
                workaroundMode = _DetectLinkerWorkaround((IGuiThreadInvoker)progress.progressReporter, abi, sdkVersion, options.AbiResolver == null ? null : options.AbiResolver(abi), out requiresRunAs);
                // If the device needs run-as but the launcher is not in use, the user can open the
                // help topic, which cancels the session; declining continues without the
                // workaround.
                if (requiresRunAs && !options.UseLauncher)
                {
                    if (((IGuiThreadInvoker)progress.progressReporter).InvokeGUIAction(() => Dialogs2.AskYesNo("The current device requires a 'run-as' workaround that is not enabled in the project settings. Do you want to view instructions on enabling it?")))
                    {
                        HelpTopics.OpenHelpTopic(HelpTopics.HelpTopic.RunAs);
                        throw new OperationCanceledException();
                    }
                }
            }
        }

        PatchLocator.PatchRecord linkerPatch = null;
        // The linker patch is looked up in the cached linker file; a failure leaves it null and
        // the launch continues.
        if (workaroundMode != AndroidDebugSubsystemSettings.LinkerWorkaroundMode.Disabled)
        {
            try
            {
                linkerPatch = PatchLocator.LocatePatch(Path.Combine(cache.CacheDirectory, "linker"));
            }
            catch
            {
            }
        }

        // Native libraries are searched first in <appDirectory>/lib. If that holds no .so files,
        // the APK's install path is queried, and apkDir is taken as its parent directory. The
        // candidates are then <apkDir>/lib/<abi>, each fallback ABI including legacy ARM, and
        // finally lib/arm for armeabi ABIs. An apkDir of exactly /data/app skips this search. If
        // nothing qualifies, the original directory stays in use.
        string deviceLibraryDir = appDirectory + "/lib";
        string[] libraryFiles = adb.ListFiles(deviceLibraryDir);
        if (!_ContainsSharedLibraries(libraryFiles))
        {
            string apkPath = adb.GetPackagePath(_APKFile.PackageName);
            if (!string.IsNullOrEmpty(apkPath))
            {
                progress.LogMessage("APK file path on device: " + apkPath);
                string apkDir = PathUtil2.ParentDirectory(apkPath);
                if (apkDir != "/data/app")
                {
                    string candidate = string.Format("{0}/lib/{1}", apkDir, abi);
                    progress.LogMessage("Normal library directory: " + candidate);
                    libraryFiles = adb.ListFiles(candidate);
                    if (_ContainsSharedLibraries(libraryFiles))
                        deviceLibraryDir = candidate;
                    else
                    {
                        progress.LogMessage("Normal library directory contains no .so files. Searching for replacements...");
                        bool found = false;
                        foreach (string fallbackAbi in GetAbiFallbacks(abi, true))
                        {
                            candidate = string.Format("{0}/lib/{1}", apkDir, fallbackAbi);
                            progress.LogMessage("Checking " + candidate + "...");
                            libraryFiles = adb.ListFiles(candidate);
                            if (_ContainsSharedLibraries(libraryFiles))
                            {
                                progress.LogMessage("Found .so files. Using " + candidate + " as the new library directory");
                                deviceLibraryDir = candidate;
                                found = true;
                                break;
                            }
                        }
                        // For ABIs starting with armeabi, <apkDir>/lib/arm is tried last.
                        if (!found && abi.StartsWith("armeabi"))
                        {
                            candidate = string.Format("{0}/lib/arm", apkDir);
                            libraryFiles = adb.ListFiles(candidate);
                            if (_ContainsSharedLibraries(libraryFiles))
                                deviceLibraryDir = candidate;
                        }
                    }
                }
            }
        }

        // A custom executable replaces the server lookup, so _CheckProjectABI skips searching for
        // a local server in that case.
        bool useCustomGdbServer = !string.IsNullOrEmpty(options.CustomExecutable);
        string localGdbServer, gdbServerName;
        if (_QuickDebugPreset == null)
        {
            // In project mode, _CheckProjectABI may change abi to a fallback or to the ABI
            // actually installed, and returns a local server path or null. The on-device file name
            // defaults to gdbserver when no local file was found.
            _CheckProjectABI(adb, deviceLibraryDir, useCustomGdbServer, ref abi, options.UseLldb, out localGdbServer);
            gdbServerName = Path.GetFileName(localGdbServer ?? "gdbserver");
        }
        else
        {
            if (_APKInfo == null)
                throw new Exception("Internal exception: cannot locate parsed APK object");
            localGdbServer = null;
            ApkInspector.AbiInfo abiInfo;
            // In quick-debug mode the ABI must be present in the APK, either directly or through a
            // non-legacy fallback (arm64-v8a falls back to arm64). The APK must also contain a
            // server binary for that ABI.
            if (!_APKInfo.Abis.TryGetValue(abi, out abiInfo))
            {
                foreach (string fallbackAbi in GetAbiFallbacks(abi, false))
                {
                    if (_APKInfo.Abis.TryGetValue(fallbackAbi, out abiInfo))
                    {
                        abi = fallbackAbi;
                        break;
                    }
                }
            }
            if (abiInfo == null)
                throw new Exception("The APK file does not contain native binaries for " + abi);
            if (abiInfo.GdbServerFileName == null)
                throw new Exception("The APK file does not contain gdbserver for " + abi);
            gdbServerName = abiInfo.GdbServerFileName;
        }

        string launchMarker = null;
        // Writes a unique marker line to the device log before the app starts, so the launcher
        // client ignores older log output and reacts only to reports that come after it.
        if (options.UseLauncher)
        {
            string markerPrefix = "__VisualGDB_launch_";
            launchMarker = markerPrefix + Guid.NewGuid().ToString();
            adb.RunInEnvironment("log", "-t VisualGDB_Launcher " + launchMarker, null, null, adb.SelectedDevice.Serial, null);
        }

        if (launchApp)
        {
            // The activity comes from the quick-debug preset first, then from the options, then
            // from the manifest's main activity.
            string activity;
            if (_QuickDebugPreset != null)
                activity = _QuickDebugPreset.StartupActivity;
            else if (!string.IsNullOrEmpty(options.StartupActivity))
                activity = options.StartupActivity;
            else
                activity = _APKFile.MainActivity;

            progress.CompleteStage(LaunchStage.LaunchApp);
            if (!adb.StartActivity(_APKFile.PackageName, activity, options.ShouldTrackTarget, options.ExtraArguments))
            {
                if (MainActivityLaunched != null)
                    MainActivityLaunched(_PreferredDevice.Serial, false);
                throw new Exception("Failed to start the main activity");
            }
            if (MainActivityLaunched != null)
                MainActivityLaunched(_PreferredDevice.Serial, true);
        }

        progress.CompleteStage(LaunchStage.VerifyGdbServer);
        // The expected server location is the device library directory plus the server file name.
        string remoteGdbServer = deviceLibraryDir + "/" + gdbServerName;
        // A custom server path must exist on the device and is used as given.
        if (useCustomGdbServer)
        {
            if (adb.FileExists(options.CustomExecutable, null))
                remoteGdbServer = options.CustomExecutable;
            else
                throw new DebugSessionException(options.CustomExecutable + " was not found.");
        }
        else if (!adb.FileExists(remoteGdbServer, null) && !adb.FileExists(remoteGdbServer, adb.SelectedDevice.Serial))
        {
            // For a missing server, the local copy is pushed into the library directory and chmod
            // 777 is applied. If the push fails, the file is staged in /data/local/tmp, any
            // running copy is stopped via run-as, and it is copied into the app directory, which
            // then becomes the server path. Any failed step throws, and the final existence check
            // runs even when there is no local copy.
            if (localGdbServer != null && File.Exists(localGdbServer))
            {
                if (adb.TryPushFile(localGdbServer, remoteGdbServer))
                {
                    if (!adb.ChangeMode(remoteGdbServer, "777"))
                        throw new DebugSessionException(remoteGdbServer + " was not found and could not be installed manually. Please try deploying it yourself.");
                }
                else
                {
                    remoteGdbServer = appDirectory + "/" + gdbServerName;
                    string tempPath = "/data/local/tmp/" + gdbServerName;
                    if (!adb.TryPushFile(localGdbServer, tempPath))
                        throw new DebugSessionException("Failed to upload " + remoteGdbServer);
                    if (!adb.ChangeMode(tempPath, "777"))
                        throw new DebugSessionException(remoteGdbServer + " was not found and could not be installed manually. Please try deploying it yourself.");
                    adb.RunInEnvironment("run-as", _APKFile.PackageName + " killall " + gdbServerName, null, null, adb.SelectedDevice.Serial, null);
                    if (!adb.RunInEnvironment("run-as", _APKFile.PackageName + " cp " + tempPath + " " + remoteGdbServer, null, null, adb.SelectedDevice.Serial, null))
                        throw new DebugSessionException("Failed to copy " + tempPath + " to " + remoteGdbServer);
                }
            }
            if (!adb.FileExists(remoteGdbServer, null) && !adb.FileExists(remoteGdbServer, _APKFile.PackageName))
                throw new DebugSessionException(remoteGdbServer + " not found on device. Please ensure that you are building a debuggable APK package and rebuild it if needed.");
        }

        // A zero port in the settings means DefaultPort.
        int remotePort = _AndroidSettings.RemotePort != 0 ? _AndroidSettings.RemotePort : DefaultPort;
        int localPort = _AndroidSettings.LocalPort != 0 ? _AndroidSettings.LocalPort : DefaultPort;

        // Polls the device process list until the configured startup timeout, recording every
        // process whose name contains the package in appPids. The target is the process whose name
        // continues with ':' plus the requested service name; when no service was requested, it is
        // one with no ':' suffix. For example, package a.b with service svc matches a.b:svc. The
        // loop stops as soon as a target is found.
        AdbClient.ProcessInfo targetProcess = null;
        DateTime waitStart = DateTime.Now;
        HashSet<int> appPids = new HashSet<int>();
        progress.CompleteStage(LaunchStage.WaitForApp);
        while ((DateTime.Now - waitStart).TotalMilliseconds < AppHost.ActionRunner.Settings.Android.Tweaking.AppStartupTimeoutMsec)
        {
            foreach (var process in adb.GetProcesses())
            {
                if (process.Name.Contains(_APKFile.PackageName))
                {
                    Diagnostics2.Log.Info(string.Format("Watching Android process #{0} ({1})", process.ProcessId, process.Name));
                    appPids.Add(process.ProcessId);
                    int suffixIndex = process.Name.IndexOf(_APKFile.PackageName) + _APKFile.PackageName.Length;
                    if (suffixIndex < process.Name.Length && process.Name[suffixIndex] == ':')
                    {
                        string serviceName = process.Name.Substring(suffixIndex + 1);
                        if (processes.ServiceProcessName == serviceName)
                            targetProcess = process;
                    }
                    else if (string.IsNullOrEmpty(processes.ServiceProcessName))
                        targetProcess = process;
                }
            }
            if (targetProcess != null)
                break;
        }

        // When the timeout passes with no target, the message depends on whether a service process
        // was requested.
        if (targetProcess == null)
        {
            if (string.IsNullOrEmpty(processes.ServiceProcessName))
                throw new DebugSessionException(_APKFile.PackageName + " has stopped running or has not initialized properly. Please try debugging the app again.");
            throw new DebugSessionException(_APKFile.PackageName + " is not running the :" + processes.ServiceProcessName + " service process. Either start the service, or configure VisualGDB to attach to a different service");
        }

        GdbServerLauncherClient launcherClient = null;
        AsyncTool gdbServerProcess = null;
        AsyncTool attachProcess = null;
        // On the launcher path a client watches logcat and later connects to the launcher's
        // control port, and no server process is started here. Otherwise gdbserver is started with
        // --attach <pid>, and its output goes to the log sink if there is one.
        if (options.UseLauncher)
        {
            // The parent PID is passed as an alternative accepted PID. The secondary port is
            // nonzero only for LLDB, and that makes the client require protocol 2.
            launcherClient = new GdbServerLauncherClient(targetProcess.ProcessId, targetProcess.ParentProcessId, launchMarker, remoteGdbServer, remotePort, adb.SelectedDevice, options.UseLldb ? localPort + PortOffset : 0);
            launcherClient.streamSession = adb.StartLogcat(launcherClient, adb.SelectedDevice);
        }
        else
        {
            progress.CompleteStage(LaunchStage.StartGdbServer);
            gdbServerProcess = adb.StartGdbServer(remoteGdbServer, remotePort, "--attach " + targetProcess.ProcessId.ToString(), isRoot ? null : _APKFile.PackageName, out attachProcess, false, options.UseLldb);
            if (gdbServerProcess == null)
                throw new Exception("Cannot start gdbserver!");
            _LogSink?.AddSource(GdbLogSink.LogSource.GdbServer, GdbLogSink.LogLevel.Info, gdbServerProcess, null);
        }

        progress.CompleteStage(LaunchStage.StartPortForwarding);
        // Forwards the local port to the remote one. LLDB also needs the pair shifted by
        // PortOffset, which is 5049 to 5049 with the defaults.
        if (!adb.ForwardTcpPort(localPort, remotePort))
            throw new DebugSessionException("Cannot start port forwarding. Please change TCP ports in Android project settings.");
        if (options.UseLldb && !adb.ForwardTcpPort(localPort + PortOffset, remotePort + PortOffset))
            throw new DebugSessionException("Cannot start port forwarding. Please change TCP ports in Android project settings.");

        ProcessTarget target = null;
        // Only tracked sessions carry a ProcessTarget; the launcher path never does, because
        // LaunchOptions clears ShouldTrackTarget.
        if (options.ShouldTrackTarget)
            target = new ProcessTarget { Device = _PreferredDevice, PackageName = _APKFile.PackageName, ProcessId = targetProcess.ProcessId };

        string setupScriptPath;
        string sysroot;
        // The local symbol root is obj\local, else libs, else the alternate library directory,
        // each followed by \<abi>. For example, with obj\local present and abi armeabi-v7a the
        // root is <project>\obj\local\armeabi-v7a. gdb.setup is always expected under libs\<abi>,
        // whether or not that file exists.
        if (_QuickDebugPreset == null)
        {
            string mkSearchDir = Path.Combine(_ProjectDir, "obj\\local");
            if (!Directory.Exists(mkSearchDir))
            {
                string mkAlternativeSearchDir = Path.Combine(_ProjectDir, "libs");
                if (Directory.Exists(mkAlternativeSearchDir))
                    mkSearchDir = mkAlternativeSearchDir;
                else if (_AltLibraryDirectory != null)
                    mkSearchDir = _AltLibraryDirectory;
            }
            setupScriptPath = Path.Combine(_ProjectDir, "libs\\" + abi + "\\gdb.setup");
            sysroot = mkSearchDir + "\\" + abi;
        }
        else
        {
            setupScriptPath = null;
            sysroot = _QuickDebugPreset.LibraryDirectory + "\\" + abi;
        }

        if (!Directory.Exists(sysroot))
            throw new Exception("Library directory not found: " + sysroot);

        // The cached app_process copy becomes GdbServerLocalPath; the alternate cached name is
        // used when the primary file is absent.
        string appProcessPath = Path.Combine(cache.CacheDirectory, appProcessName);
        if (!File.Exists(appProcessPath))
        {
            string alternatePath = Path.Combine(cache.CacheDirectory, alternateAppProcessName);
            if (File.Exists(alternatePath))
                appProcessPath = alternatePath;
        }

        Diagnostics2.Log.Info("Detected the following PIDs for " + _APKFile?.PackageName + ": " + string.Join(", ", appPids.Select(pid => pid.ToString()).ToArray()));

        // RunAsUser is the package name, and ProcessIds holds every PID seen for the package, not
        // just the target.
        return new LaunchResult
        {
            LocalPort = localPort,
            RemotePort = remotePort,
            ControlPort = options.UseLldb ? localPort + PortOffset : 0,
            GdbServerLocalPath = appProcessPath,
            LocalLaunchDirectory = cache.CacheDirectory,
            LibraryDirectory = sysroot,
            GdbSetupPath = setupScriptPath,
            Abi = abi,
            GdbServerProcess = gdbServerProcess,
            AttachProcess = attachProcess,
            ProcessTarget = target,
            Device = _PreferredDevice,
            PackageName = _APKFile.PackageName,
            RunAsUser = _APKFile.PackageName,
            ProcessId = targetProcess.ProcessId,
            ProcessIds = appPids,
            LinkerLibrary = linkerPatch,
            LinkerMode = workaroundMode,
            Session = launcherClient,
        };
    }

    /// <summary>
    /// Mirrors the dynamic linker and libc into the cache. linker and linker64 are best-effort. For
    /// ABIs containing 64, libc comes from /system/lib64 with /system/lib as a fallback. The last
    /// libc fetch is not caught, so its failure stops the launch.
    /// </summary>
    private static void _DownloadSystemLibraries(AdbClient adb, string abi, DeviceCache cache)
    {
        try
        {
            cache.EnsureFileDownloaded("/system/bin/linker", adb);
        }
        catch
        {
        }
        if (abi?.Contains("64") == true)
        {
            try
            {
                cache.EnsureFileDownloaded("/system/bin/linker64", adb);
            }
            catch
            {
            }
            try
            {
                cache.EnsureFileDownloaded("/system/lib64/libc.so", adb);
            }
            catch
            {
                cache.EnsureFileDownloaded("/system/lib/libc.so", adb);
            }
        }
        else
            cache.EnsureFileDownloaded("/system/lib/libc.so", adb);
    }

    /// <summary>
    /// Returns the cached workaround suggestion for this device, SDK level and toolchain. If there
    /// is no valid record, it returns Disabled when the toolchain is unknown or the user declines a
    /// test. Otherwise it builds and debugs a test project while mirroring its logs into a progress
    /// dialog, and uses the fresh record only if the test succeeded.
    /// </summary>
    private AndroidDebugSubsystemSettings.LinkerWorkaroundMode _DetectLinkerWorkaround(IGuiThreadInvoker gui, string abi, string sdkVersion, string toolchainName, out bool requiresRunAsFix)
    {
        Diagnostics2.Log.Info("Detecting linker breakpoint workaround for toolchain " + sdkVersion + " on " + _PreferredDevice.DisplayName + "...");
        DeviceCache cache = new DeviceCache(_PreferredDevice.Serial, abi, sdkVersion);
        DeviceCache.DeviceData.ToolchainRecord record = cache.GetToolchainRecord(toolchainName);
        AndroidPlatformCatalog catalog = new AndroidPlatformCatalog();
        if (!record.Valid)
        {
            if (string.IsNullOrEmpty(toolchainName))
            {
                requiresRunAsFix = false;
                Diagnostics2.Log.Warning("Cannot detect the current toolchain. VisualGDB will be unable to select a usable workaround for the linker breakpoint problem. Please select a workaround mode manually.");
                return AndroidDebugSubsystemSettings.LinkerWorkaroundMode.Disabled;
            }

            if (!gui.InvokeGUIAction(() => Dialogs2.AskYesNo("The current device has not been tested with this toolchain (" + (toolchainName ?? "unknown") + "). Do you want to test it now?")))
            {
                requiresRunAsFix = false;
                return AndroidDebugSubsystemSettings.LinkerWorkaroundMode.Disabled;
            }

            Diagnostics2.Log.Info("Testing toolchain compatibility...");
            ToolchainTests.ToolchainOptions testOptions = default(ToolchainTests.ToolchainOptions);
            testOptions.Device = _PreferredDevice;
            testOptions.Abi = abi;
            testOptions.Platform = "android-" + sdkVersion;
            // sdkVersion must parse as an integer here; the NDK platform is derived from it
            // through the platform catalog.
            testOptions.NdkPlatform = "android-" + catalog.GetNdkVersion(int.Parse(sdkVersion), true).ToString();
            ToolchainTests.ToolchainCheck check = new ToolchainTests.ToolchainCheck(new[] { toolchainName }, false, testOptions, cache);
            // The check runs in the background. The dialog below only observes it, polling every
            // 200 ms, and aborting the dialog aborts the check.
            check.Start();

            gui.InvokeGUIAction(() =>
            {
                AppHost.ActionRunner.RunItemized<int>(reporter =>
                {
                    reporter.Aborted += () => check.Abort();
                    reporter.ThrowIfCanceled = true;

                    bool taskCompletionReported = false;
                    int buildLogIndex = 0, debugLogIndex = 0;

                    while (!check.WaitForCompletion(200))
                    {
                        ToolchainTests.TestResult state;
                        string activity;

                        var toolchainRecord = ArrayComparer.ToArrayCopy<ToolchainTests.ToolchainCheck.ToolchainRecordHolder>(check.Toolchains)[0].GetRecord(true, out state, out activity);
                        // The first task, building, is reported complete once the test reaches the
                        // debugging state.
                        if (state == ToolchainTests.TestResult.Debugging && !taskCompletionReported)
                        {
                            reporter.ReportTaskCompletion(true);
                            taskCompletionReported = true;
                        }
                        // Only new log text is appended, because each index remembers how much was
                        // already shown. If the build log grows from 120 to 200 characters,
                        // characters 120 to 199 are appended and the index becomes 200.
                        if (toolchainRecord.BuildLog != null && toolchainRecord.BuildLog.Length > buildLogIndex)
                        {
                            reporter.AppendLogLine(toolchainRecord.BuildLog.Substring(buildLogIndex, toolchainRecord.BuildLog.Length - buildLogIndex).TrimEnd('\r', '\n'));
                            buildLogIndex = toolchainRecord.BuildLog.Length;
                        }
                        if (toolchainRecord.DebugLog != null && toolchainRecord.DebugLog.Length > debugLogIndex)
                        {
                            reporter.AppendLogLine(toolchainRecord.DebugLog.Substring(debugLogIndex, toolchainRecord.DebugLog.Length - debugLogIndex).TrimEnd('\r', '\n'));
                            debugLogIndex = toolchainRecord.DebugLog.Length;
                        }
                    }
                    return 0;
                }, "Testing toolchain debuggability", default(ErrorHandler), new[] { "Building a test project", "Debugging a test project" });
                return 0;
            });

            ToolchainTests.TestResult finalState;
            string finalActivity;
            record = ArrayComparer.ToArrayCopy<ToolchainTests.ToolchainCheck.ToolchainRecordHolder>(check.Toolchains)[0].GetRecord(false, out finalState, out finalActivity);
            if (!record.Valid || finalState != ToolchainTests.TestResult.Succeeded)
            {
                gui.InvokeGUIAction(() =>
                {
                    Dialogs2.ShowWarning("Failed to test the current toolchain with your device. Use Android->Device Compatibility Center to test various toolchains or specify the linker breakpoint workaround manually via VisualGDB Project Properties.");
                    return 0;
                });
                requiresRunAsFix = false;
                return AndroidDebugSubsystemSettings.LinkerWorkaroundMode.Disabled;
            }
        }
        requiresRunAsFix = record.RequiresRunAsFix;
        return record.SuggestedWorkaroundMode;
    }

    /// <summary>
    /// Maps the executable type and ABI to primary and alternate app_process names. Explicit32Bit
    /// gives app_process32/app_process and Explicit64Bit gives app_process64/app_process.
    /// AutoDetect with arm64-v8a gives app_process64/app_process, while AutoDetect with a non-64
    /// ABI, or any other type, gives app_process/app_process32.
    /// </summary>
    private static void _GetAppProcessNames(AppProcessExecutableType type, string abi, out string primaryName, out string alternateName)
    {
        switch (type)
        {
            case AppProcessExecutableType.Explicit32Bit:
                primaryName = "app_process32";
                alternateName = "app_process";
                return;
            case AppProcessExecutableType.Explicit64Bit:
                primaryName = "app_process64";
                alternateName = "app_process";
                return;
            case AppProcessExecutableType.AutoDetect:
                if (abi != null && abi.Contains("64"))
                {
                    primaryName = "app_process64";
                    alternateName = "app_process";
                    return;
                }
                break;
        }
        primaryName = "app_process";
        alternateName = "app_process32";
    }

    /// <summary>
    /// True when at least one non-null entry ends in .so; a null listing counts as having none.
    /// </summary>
    private bool _ContainsSharedLibraries(string[] files)
    {
        return files != null && ArrayComparer.CountWhere<string>(files, f => f != null && f.EndsWith(".so")) > 0;
    }

    /// <summary>
    /// Derives substitute ABIs by cutting at the first dash. arm64-v8a gives [arm64], plus
    /// armeabi-v7a and armeabi when includeLegacyArm is set; armeabi-v7a gives [armeabi]; x86 gives
    /// an empty list. Callers take the first match, so the order matters.
    /// </summary>
    public static List<string> GetAbiFallbacks(string abi, bool includeLegacyArm)
    {
        List<string> fallbacks = new List<string>();
        int dashIndex = abi.IndexOf('-');
        if (dashIndex != -1)
        {
            string baseAbi = abi.Substring(0, dashIndex);
            fallbacks.Add(baseAbi);
            if (baseAbi == "arm64" & includeLegacyArm)
            {
                fallbacks.Add("armeabi-v7a");
                fallbacks.Add("armeabi");
            }
        }
        return fallbacks;
    }

    /// <summary>
    /// Resolves the project ABI and the local debug server. A missing &lt;libs&gt;\&lt;abi&gt;
    /// directory is replaced by the first existing fallback. The server is the first existing file
    /// among gdbserver, libgdbserver.so and the configured alternate name, or only liblldbserver.so
    /// for LLDB. If none exists, the strict setting offers installation and then throws; otherwise
    /// the NDK copy is located.
    /// </summary>
    private void _CheckProjectABI(AdbClient adb, string deviceLibraryDir, bool skipGdbServerSearch, ref string abi, bool useLldb, out string gdbServerPath)
    {
        string libraryDir = _AltLibraryDirectory ?? string.Format("{0}\\libs", _ProjectDir);
        Diagnostics2.Log.Info("Checking Android project ABI...");
        Diagnostics2.Log.Info("Device ABI: " + abi);
        Diagnostics2.Log.Info("Library directory: " + libraryDir);
        if (!Directory.Exists(libraryDir))
            throw new DebugSessionException(libraryDir + " does not exist!");
        if (!Directory.Exists(Path.Combine(libraryDir, abi)))
        {
            Diagnostics2.Log.Info("Missing " + Path.Combine(libraryDir, abi));
            foreach (string fallbackAbi in GetAbiFallbacks(abi, false))
            {
                if (Directory.Exists(Path.Combine(libraryDir, fallbackAbi)))
                {
                    Diagnostics2.Log.Info("Substituting " + Path.Combine(libraryDir, fallbackAbi));
                    abi = fallbackAbi;
                    break;
                }
            }
        }

        if (skipGdbServerSearch)
        {
            gdbServerPath = null;
        }
        else
        {
            string[] candidateNames = new[] { "gdbserver", "libgdbserver.so", AppHost.ActionRunner.Settings.Android.Tweaking.AlternateGDBServerName };
            if (useLldb)
                candidateNames = new[] { "liblldbserver.so" };
            string abiDir = libraryDir + "\\" + abi;

            bool found = false;
            gdbServerPath = null;
            foreach (string name in candidateNames)
            {
                string path = abiDir + "\\" + name;
                Diagnostics2.Log.Info("Checking for " + path + "...");
                if (File.Exists(path))
                {
                    found = true;
                    gdbServerPath = path;
                    break;
                }
            }
            if (!found)
            {
                if (AppHost.ActionRunner.Settings.Android.Debug.CheckLocalGDBServerOnDebugging)
                {
                    if (Directory.Exists(abiDir))
                        _OfferGDBServerInstallation(abiDir, abi, useLldb);
                    throw new DebugSessionException(abiDir + "\\gdbserver does not exist!");
                }
                gdbServerPath = LocateGdbServer(abi, useLldb);
                Diagnostics2.Log.Info("Auto-detected gdbserver/lldb-server path: " + gdbServerPath);
            }
        }

        // With more than one built ABI, pulls the device copy of the smallest local .so and
        // compares it with each ABI's file of the same name. A single match that differs from abi
        // replaces it and logs a warning, and no match logs a reinstall warning. Having no
        // libraries or several matches throws OperationCanceledException, which the outer catch
        // absorbs, so abi stays unchanged, as it does on any other failure.
        try
        {
            List<string> builtAbis = new List<string>();
            string projectLibraryDir = _ProjectDir + "\\libs";

            foreach (string dir in Directory.GetDirectories(projectLibraryDir))
                builtAbis.Add(Path.GetFileName(dir));
            if (builtAbis.Count > 1)
            {
                string tempFile = AppHost.GetTempFileName();
                try
                {
                    // Picks the smallest .so in libs\<abi> by stream length; ties keep the first
                    // one listed.
                    long smallestSize = long.MaxValue;
                    string smallestLibrary = null;
                    foreach (string library in Directory.GetFiles(Path.Combine(projectLibraryDir, abi), "*.so"))
                    {
                        long size;
                        using (FileStream stream = File.Open(library, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            size = stream.Length;
                        if (size < smallestSize)
                        {
                            smallestSize = size;
                            smallestLibrary = library;
                        }
                    }
                    if (smallestLibrary == null)
                        throw new OperationCanceledException();
                    try
                    {
                        adb.PullFile(string.Format("{0}/{1}", deviceLibraryDir, Path.GetFileName(smallestLibrary)), tempFile, null, null);
                        string installedAbi = null;
                        foreach (string candidateAbi in builtAbis)
                        {
                            string localCopy = string.Format("{0}\\{1}\\{2}", libraryDir, candidateAbi, Path.GetFileName(smallestLibrary));
                            if (File.Exists(localCopy) && FilesAreEqual(tempFile, localCopy))
                            {
                                if (installedAbi != null)
                                    throw new OperationCanceledException();
                                installedAbi = candidateAbi;
                            }
                        }
                        if (installedAbi == null)
                        {
                            AppHost.ActionRunner.Log("Warning: you are trying to debug an older version of the app. Please reinstall the app on the device.");
                        }
                        else if (installedAbi != abi)
                        {
                            AppHost.ActionRunner.Log(string.Format("Warning: due to a bug in Android App installer the {0} version of {2} was installed instead of {1}. VisualGDB will load the symbols for {0}. Please leave only one EABI in Application.mk to fix it.", installedAbi, abi, Path.GetFileName(smallestLibrary)));
                            abi = installedAbi;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    // The temporary download is removed whether or not detection succeeded.
                    if (File.Exists(tempFile))
                        File.Delete(tempFile);
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Finds a prebuilt tool for an ABI. The first EABI description whose regex matches abi
    /// supplies the folder names, and &lt;baseDir&gt;\&lt;folder&gt;\&lt;relativePath&gt; is tried
    /// for each in order. The first existing file is returned, otherwise null.
    /// </summary>
    internal static string FindPrebuiltBinary(string abi, string baseDir, string relativePath)
    {
        AndroidEABIInfo abiInfo = Enumerable.FirstOrDefault<AndroidEABIInfo>(AndroidResourcePaths.AndroidEabisResource.Value, info => info.Regex.IsMatch(abi));
        foreach (string folder in DataExtensions.EnsureNotNull<string>(abiInfo.FolderNames))
        {
            string path = Path.Combine(Path.Combine(baseDir, folder), relativePath);
            if (File.Exists(path))
                return path;
        }
        return null;
    }

    /// <summary>
    /// lldb-server comes from the located LLDB directory, or null if that directory cannot be
    /// found; gdbserver comes from &lt;NDK&gt;\prebuilt\&lt;folder&gt;\gdbserver\gdbserver.
    /// </summary>
    public static string LocateGdbServer(string abi, bool useLldb)
    {
        if (useLldb)
        {
            string error;
            string lldbDir = NdkLocator.LocateLldbServerDirectory(out error);
            if (lldbDir == null)
                return null;
            return FindPrebuiltBinary(abi, lldbDir, "lldb-server");
        }
        return FindPrebuiltBinary(abi, Path.Combine(AppHost.ActionRunner.Settings.Android.Tools.NDKPath, "prebuilt"), "gdbserver\\gdbserver");
    }

    /// <summary>
    /// Offers to copy the NDK server into the project's ABI directory. A successful copy ends with
    /// OperationCanceledException, which is rethrown, so the session stops and the user rebuilds.
    /// Other errors, such as an existing target file, are shown to the user. Declining simply
    /// returns, and the caller throws afterwards.
    /// </summary>
    private void _OfferGDBServerInstallation(string targetDir, string abi, bool useLldb)
    {
        string targetName = useLldb ? "lldbserver" : "gdbserver";
        if (!AppHost.Invoke<bool>(() => Dialogs2.AskYesNo("Could not find " + targetName + " in " + targetDir + ". Do you want to try installing it automatically?")))
            return;

        try
        {
            string source = LocateGdbServer(abi, useLldb);
            if (source != null)
            {
                File.Copy(source, Path.Combine(targetDir, targetName));
                AppHost.Invoke(() => Dialogs2.ShowInformation("The gdbserver has been copied to {0}.\nPLEASE BUILD YOUR PROJECT AGAIN NOW!!!\nBuilding the project is required to get gdbserver included into the APK file.", new object[] { targetDir }));
                throw new OperationCanceledException();
            }

            AppHost.Invoke(() => Dialogs2.ShowError("Cannot find " + targetName + " for " + abi + " in the NDK directory. Please copy it to " + targetDir + " manually and rebuild your project."));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            AppHost.Invoke(() => Dialogs2.ShowException(ex));
        }
    }

    /// <summary>
    /// Finds existing instances, decides between relaunch and attach, then continues in
    /// _LaunchAndAttach. It returns null when the user cancels a prompt.
    /// </summary>
    private LaunchResult _FindInstancesAndLaunch(LaunchProgress progress, LaunchOptions options)
    {
        progress.progressReporter.ThrowIfCanceled = true;
        if (options.PackageInstalled)
            progress.SkipStage(LaunchStage.InstallApk);
        progress.CompleteStage(LaunchStage.SearchPrevious);
        List<AdbClient.ProcessInfo> processList = progress.device.GetProcesses();
        if (processList == null)
            throw new Exception("Cannot query process list from the Android device");

        ProcessSearchResult result = new ProcessSearchResult();
        // Classifies each process. A name ending in gdbserver is a previous debug server, and a
        // name containing the package followed by ':' is a service process whose suffix is kept as
        // its name. Any other package match is the main app process. When there are several of one
        // kind, the last one listed is kept.
        foreach (var process in processList)
        {
            if (process.Name.EndsWith("gdbserver"))
                result.MainProcess = process;
            else if (process.Name.Contains(_APKFile.PackageName))
            {
                int suffixIndex = process.Name.IndexOf(_APKFile.PackageName) + _APKFile.PackageName.Length;
                if (suffixIndex < process.Name.Length && process.Name[suffixIndex] == ':')
                {
                    string serviceName = process.Name.Substring(suffixIndex + 1);
                    result.ServiceProcesses.Add(new AdbClient.ProcessRecord { Process = process, Raw = serviceName });
                }
                else
                {
                    result.AppProcess = process;
                }
            }
        }

        bool saveSettings = false;

        // The launcher always relaunches, overriding any saved decision.
        var decision = _AndroidSettings.AlreadyRunningDecision;
        if (options.UseLauncher)
            decision = VisualGDBProjectHelpers.AlreadyRunningDecision.Relaunch;

        if (result.AppProcess != null)
        {
            Diagnostics2.Log.Info("Found existing app instance: PID = " + result.AppProcess.ProcessId.ToString());
            bool rememberDecision = false;
            // Tracked targets always relaunch, and a saved Attach uses the saved service name.
            // Otherwise the user chooses: Retry means relaunch, Ignore means attach to the chosen
            // service, and anything else cancels by returning null. With remember ticked, the
            // choice is stored in the settings.
            if (options.ShouldTrackTarget)
            {
                result.Relaunch = true;
            }
            else if (decision == VisualGDBProjectHelpers.AlreadyRunningDecision.Relaunch)
            {
                result.Relaunch = true;
            }
            else if (decision == VisualGDBProjectHelpers.AlreadyRunningDecision.Attach)
            {
                result.Relaunch = false;
                result.ServiceProcessName = _AndroidSettings.ServiceProcessToAttach;
            }
            else
            {
                DialogResult choice = ((IGuiThreadInvoker)progress.progressReporter).InvokeGUIAction(() => DebugDecisionPrompt.Ask(_APKFile.PackageName, result.MainProcess != null, out rememberDecision, result.ServiceProcesses, out result.ServiceProcessName));

                if (choice == DialogResult.Retry)
                {
                    result.Relaunch = true;
                    if (rememberDecision)
                        _AndroidSettings.AlreadyRunningDecision = VisualGDBProjectHelpers.AlreadyRunningDecision.Relaunch;
                }
                else if (choice == DialogResult.Ignore)
                {
                    result.Relaunch = false;
                    if (rememberDecision)
                    {
                        _AndroidSettings.AlreadyRunningDecision = VisualGDBProjectHelpers.AlreadyRunningDecision.Attach;
                        _AndroidSettings.ServiceProcessToAttach = result.ServiceProcessName;
                    }
                }
                else
                    return null;

                // Settings are saved once the stored decision is no longer the default, as after a
                // remembered choice; save failures are ignored.
                if (_AndroidSettings.AlreadyRunningDecision != default(VisualGDBProjectHelpers.AlreadyRunningDecision))
                    saveSettings = true;
            }
        }
        else if (result.MainProcess != null && _AndroidSettings.AlreadyRunningDecision != VisualGDBProjectHelpers.AlreadyRunningDecision.Relaunch)
        {
            // When no app is running but a gdbserver is, the user must confirm ending the other
            // session unless relaunch is the saved decision; declining returns null.
            if (!((IGuiThreadInvoker)progress.progressReporter).InvokeGUIAction(() => Dialogs2.AskYesNo("Another native debug session is in progress. Starting a new session will terminate the other session. Do you want to continue?")))
                return null;
        }

        if (saveSettings && _ProjectFileName != null && _ProjectSettings != null)
        {
            try
            {
                _ProjectSettings.SaveAsOrThrow(_ProjectFileName, true);
            }
            catch
            {
            }
        }
        return _LaunchAndAttach(progress, result, options);
    }

    /// <summary>
    /// Full app debugging with a progress UI. The stages are listed in the order
    /// _FindInstancesAndLaunch and _LaunchAndAttach complete them, and _ExecuteAction adds
    /// LocateDevice in front.
    /// </summary>
    public LaunchResult PrepareForDebugging(List<string> logLines, LaunchOptions options)
    {
        return _ExecuteAction<LaunchResult>(p => _FindInstancesAndLaunch(p, options),
            logLines,
            "VisualGDB is preparing to debug your App",
            LaunchStage.SearchPrevious,
            LaunchStage.CheckUserId,
            LaunchStage.StopPrevious,
            LaunchStage.InstallApk,
            LaunchStage.DetectAppDirectory,
            LaunchStage.RetrieveAbi,
            LaunchStage.SyncLibraries,
            LaunchStage.LaunchApp,
            LaunchStage.VerifyGdbServer,
            LaunchStage.WaitForApp,
            LaunchStage.StartGdbServer,
            LaunchStage.StartPortForwarding);
    }

    /// <summary>
    /// Runs the same search-and-launch without staged progress. A new adb client built with
    /// cancelEvent selects the given device, which becomes the preferred device.
    /// ImmediateProgressReporter runs any prompt on the calling thread, and outputHandler, if
    /// given, receives adb output.
    /// </summary>
    public LaunchResult StartDebugSession(LaunchOptions options, AdbClient.Device device, ManualResetEvent cancelEvent, CapturedProcess.LineHandler outputHandler)
    {
        var progress = new LaunchProgress(new LaunchStage[0]);
        progress.device = new AdbClient(_Adb, cancelEvent);
        progress.device.SelectedDevice = device;
        _PreferredDevice = progress.device.SelectedDevice;
        progress.progressReporter = new ImmediateProgressReporter();
        if (outputHandler != null)
            progress.device.OutputReceived += outputHandler;
        return _FindInstancesAndLaunch(progress, options);
    }

    /// <summary>
    /// Staged debugging of a standalone native executable; the stages follow the order
    /// _DeployAndLaunchCustomExecutable completes them.
    /// </summary>
    public LaunchResult PrepareExecutableDebugging(List<string> logLines, StandaloneExeOptions options)
    {
        return _ExecuteAction<LaunchResult>(p => _DeployAndLaunchCustomExecutable(p, options),
            logLines,
            "VisualGDB is preparing to debug your executable",
            LaunchStage.RetrieveAbi,
            LaunchStage.SyncLibraries,
            LaunchStage.DeployCustomExe,
            LaunchStage.DeployGdbServer,
            LaunchStage.StartGdbServer,
            LaunchStage.StartPortForwarding);
    }

    /// <summary>
    /// Writes a shell script, pushes it to deviceDir and returns its device path. With a server
    /// name the script is gdbserver-&lt;executable&gt; and runs the server with the script's own
    /// arguments ($*), followed by the program command line. Without a server name it is
    /// launch-&lt;executable&gt; and runs the program directly. For example, test in
    /// /data/local/tmp with workingDir /sdcard and args -v writes cd "/sdcard" and then
    /// /data/local/tmp/gdbserver $* /data/local/tmp/test -v. The temporary file is deleted even if
    /// the push fails.
    /// </summary>
    public static string CreateLaunchScript(AdbClient adb, string executable, string deviceDir, string workingDir, string arguments, ModifiedEnvirionment environment, string gdbServerName, bool useLldb = false)
    {
        if (string.IsNullOrEmpty(workingDir))
            workingDir = deviceDir;
        string tempFile = AppHost.GetTempFileName();

        try
        {
            string commandLine;
            string scriptPath;
            using (StreamWriter w = File.CreateText(tempFile))
            {
                // Unix line endings, because the script runs in the device shell, where a CR would
                // become part of each command.
                w.NewLine = "\n";
                w.WriteLine("#!/bin/sh");

                commandLine = executable;
                w.WriteLine("cd \"{0}\"", workingDir);

                // A bare name is made absolute when the script changes to another working
                // directory, so the program is still found in deviceDir.
                if (!string.IsNullOrEmpty(workingDir) && workingDir != deviceDir && commandLine.IndexOf('/') == -1)
                    commandLine = deviceDir + "/" + commandLine;

                // Each environment record becomes an unquoted export line written before the
                // command line.
                if (environment != null && environment.Records != null)
                    foreach (var record in environment.Records)
                        w.WriteLine("export {0}={1}", record.VariableName, record.Value);
                if (!string.IsNullOrEmpty(arguments))
                    commandLine = commandLine + " " + arguments;

                if (!string.IsNullOrEmpty(gdbServerName))
                {
                    scriptPath = string.Format("{0}/gdbserver-{1}", deviceDir, executable);
                    w.WriteLine("{0}/{1} $* {2}", deviceDir, gdbServerName, commandLine);
                }
                else
                {
                    scriptPath = string.Format("{0}/launch-{1}", deviceDir, executable);
                    // A relative name gets ./ so the shell runs the file from the working
                    // directory instead of searching PATH.
                    if (!commandLine.StartsWith("/") && !commandLine.StartsWith("."))
                        commandLine = "./" + commandLine;
                    w.WriteLine(commandLine);
                }
            }

            adb.PushFile(tempFile, scriptPath, null, null);
            return scriptPath;
        }
        finally
        {
            File.Delete(tempFile);
        }
    }

    /// <summary>
    /// Debugs a native executable outside any APK. It detects the ABI and SDK level, warns on an
    /// NDK mismatch, mirrors system files and picks the linker workaround. It then finds the local
    /// binary and its symbols and deploys the binary and server. Finally it either launches through
    /// a script or attaches to a chosen process, forwards the port and fills a LaunchResult.
    /// </summary>
    private LaunchResult _DeployAndLaunchCustomExecutable(LaunchProgress progress, StandaloneExeOptions options)
    {
        AdbClient adb = progress.device;
        progress.CompleteStage(LaunchStage.RetrieveAbi);
        string abi = adb.GetProp("ro.product.cpu.abi");
        if (abi == null)
        {
            abi = "armeabi";
            Diagnostics2.Log.Info("Failed to detect device EABI. Defaulting to " + abi);
        }
        else
            Diagnostics2.Log.Info("Detected device EABI: " + abi);
        if (!string.IsNullOrEmpty(_AndroidSettings.EABIOverride))
        {
            abi = _AndroidSettings.EABIOverride;
            progress.LogMessage("Overriding detected EABI to " + abi);
        }

        string sdkVersion = adb.GetProp("ro.build.version.sdk");
        int apiLevel;
        // If the device's NDK level, derived from its API level, is below the executable's, the
        // user may continue or cancel. An unreadable SDK property or an NdkVersion of 0 skips this
        // check.
        if (sdkVersion != null && int.TryParse(sdkVersion, out apiLevel))
        {
            int deviceNdk = new AndroidPlatformCatalog().GetNdkVersion(apiLevel, false);
            if (options.NdkVersion != 0 && deviceNdk < options.NdkVersion && !((IGuiThreadInvoker)progress.progressReporter).InvokeGUIAction(() => Dialogs2.AskWarning("Warning: your executable is built for NDK {0}, while the device supports SDK {1}/NDK {2}. Your executable may not run. Ignore and continue?", new object[] { options.NdkVersion, apiLevel, deviceNdk })))
                throw new OperationCanceledException();
        }

        progress.CompleteStage(LaunchStage.SyncLibraries);
        DeviceCache cache = new DeviceCache(_PreferredDevice.Serial, abi, sdkVersion);
        _DownloadSystemLibraries(adb, abi, cache);
        PatchLocator.PatchRecord linkerPatch = null;
        AndroidDebugSubsystemSettings.LinkerWorkaroundMode workaroundMode = _AndroidSettings.SharedLibraryBreakpointWorkaroundMode;
        bool requiresRunAs;
        // The run-as requirement reported by detection is not acted on in this path.
        if (workaroundMode == default(AndroidDebugSubsystemSettings.LinkerWorkaroundMode))
        {
            if (options.UseLldbServer)
                workaroundMode = AndroidDebugSubsystemSettings.LinkerWorkaroundMode.Disabled;
            else
                workaroundMode = _DetectLinkerWorkaround((IGuiThreadInvoker)progress.progressReporter, abi, sdkVersion, options.StartupOverrides == null ? null : options.StartupOverrides(abi), out requiresRunAs);
        }
        if (workaroundMode != AndroidDebugSubsystemSettings.LinkerWorkaroundMode.Disabled)
        {
            try
            {
                linkerPatch = PatchLocator.LocatePatch(Path.Combine(cache.CacheDirectory, "linker"));
            }
            catch
            {
            }
        }

        // The binary is expected in <project>\libs\<abi>, with fallback ABIs tried next. A
        // fallback that is found also changes abi for the symbols and sysroot.
        string libDir = string.Format("{0}\\libs\\{1}", _ProjectDir, abi);
        string localExecutable = Path.Combine(libDir, options.ExecutableName);
        progress.CompleteStage(LaunchStage.DeployCustomExe);
        if (!File.Exists(localExecutable))
        {
            bool found = false;
            Diagnostics2.Log.Info("Warning: Could not find " + localExecutable + " in " + libDir + ".");
            foreach (string fallbackAbi in GetAbiFallbacks(abi, false))
            {
                libDir = string.Format("{0}\\libs\\{1}", _ProjectDir, fallbackAbi);
                localExecutable = Path.Combine(libDir, options.ExecutableName);
                if (File.Exists(localExecutable))
                {
                    Diagnostics2.Log.Info(string.Format("Substituting {0} for {1}", fallbackAbi, abi));
                    found = true;
                    abi = fallbackAbi;
                    break;
                }
            }
            if (!found)
                throw new Exception(localExecutable + " does not exist");
        }

        // Unstripped symbols must exist under obj\local\<abi>; they become GdbServerLocalPath in
        // the result.
        string symbolFile = string.Format("{0}\\obj\\local\\{1}\\{2}", _ProjectDir, abi, options.ExecutableName);
        if (!File.Exists(symbolFile))
            throw new Exception(symbolFile + " does not exist");

        // options is a copy of the caller's struct, so defaults filled in here, such as
        // /data/local/tmp, stay local to this call.
        if (string.IsNullOrEmpty(options.DeviceDirectory))
            options.DeviceDirectory = "/data/local/tmp";

        string remoteExecutable = options.DeviceDirectory + "/" + options.ExecutableName;
        // The executable is pushed only in the default start mode, which launches it through a
        // script, and only when deployment is not skipped.
        if (!options.SkipDeployment && options.StartMode == default(AndroidDebugSubsystemSettings.StandaloneExeDebugSettings.DebugStartMode))
        {
            if (!adb.TryPushFile(localExecutable, remoteExecutable))
                throw new Exception("Cannot deploy " + localExecutable + " to " + options.DeviceDirectory);
            if (!adb.ChangeMode(remoteExecutable, "777"))
                throw new Exception("Cannot grant executable rights to " + remoteExecutable);
        }

        progress.CompleteStage(LaunchStage.DeployGdbServer);
        string remoteGdbServer;
        // With LLDB and no explicit path, prebuilt lldb-server binaries are placed under the libs
        // directory and libs\<abi>\lldb-server is used. gdbserver defaults to
        // libs\<abi>\gdbserver. Either way the server is pushed into DeviceDirectory and made
        // executable.
        if (options.UseLldbServer)
        {
            if (string.IsNullOrEmpty(options.GdbServerPath))
            {
                string error;
                string lldbDir = NdkLocator.LocateLldbServerDirectory(out error);
                if (lldbDir == null)
                    throw new Exception(error ?? "Failed to locate lldb-server");
                NdkLocator.CopyPrebuiltBinaries(Path.GetDirectoryName(libDir), lldbDir, "lldb-server", "lldb-server", "", progress.LogMessage);
                options.GdbServerPath = Path.Combine(libDir, "lldb-server");
            }
            remoteGdbServer = options.DeviceDirectory + "/lldb-server";
        }
        else
        {
            if (string.IsNullOrEmpty(options.GdbServerPath))
                options.GdbServerPath = Path.Combine(libDir, "gdbserver");
            remoteGdbServer = options.DeviceDirectory + "/gdbserver";
        }

        if (!File.Exists(options.GdbServerPath))
            throw new Exception(options.GdbServerPath + " does not exist.");
        if (!adb.TryPushFile(options.GdbServerPath, remoteGdbServer))
            throw new Exception("Cannot deploy " + options.GdbServerPath + " to " + options.DeviceDirectory);
        if (!adb.ChangeMode(remoteGdbServer, "777"))
            throw new Exception("Cannot grant executable rights to " + remoteGdbServer);
        adb.ChangeMode(remoteExecutable, "777");

        int remotePort = _AndroidSettings.RemotePort != 0 ? _AndroidSettings.RemotePort : DefaultPort;
        int localPort = _AndroidSettings.LocalPort != 0 ? _AndroidSettings.LocalPort : DefaultPort;
        int pid = 0;
        string gdbServerArguments;
        // In the default mode the server command becomes sh <script>, and the script itself starts
        // the program, so no further arguments are passed. Attach modes need a PID: AttachAuto
        // takes the single process whose file name equals the executable name, otherwise a picker
        // is shown, and closing it cancels.
        if (options.StartMode == default(AndroidDebugSubsystemSettings.StandaloneExeDebugSettings.DebugStartMode))
        {
            if (string.IsNullOrEmpty(options.WorkingDirectory))
                options.WorkingDirectory = options.DeviceDirectory;
            remoteGdbServer = "sh " + CreateLaunchScript(adb, options.ExecutableName, options.DeviceDirectory, options.WorkingDirectory, options.Arguments, options.Environment, options.UseLldbServer ? "lldb-server" : "gdbserver", options.UseLldbServer);
            gdbServerArguments = null;
            progress.CompleteStage(LaunchStage.StartGdbServer);
        }
        else
        {
            pid = 0;
            if (options.StartMode == AndroidDebugSubsystemSettings.StandaloneExeDebugSettings.DebugStartMode.AttachAuto)
            {
                string executableName = options.ExecutableName;
                AdbClient.ProcessInfo[] matches = ArrayComparer.ToArrayCopy<AdbClient.ProcessInfo>(ArrayComparer.SelectWhereLazy<AdbClient.ProcessInfo, AdbClient.ProcessInfo>(adb.GetProcesses().ToArray(), p => p, p => Path.GetFileName(p.Name) == executableName));
                if (matches.Length == 1)
                    pid = matches[0].ProcessId;
            }
            if (pid == 0)
            {
                ProcessEntry selected = ((IGuiThreadInvoker)progress.progressReporter).InvokeGUIAction(() => ProcessPickerForm.SelectProcess(new DeviceProcessProvider(adb)));
                if (selected == null)
                    throw new OperationCanceledException();
                pid = selected.ProcessId;
            }
            gdbServerArguments = "--attach " + pid.ToString();
        }

        AsyncTool attachProcess;
        AsyncTool gdbServer = adb.StartGdbServer(remoteGdbServer, remotePort, gdbServerArguments, options.UserId, out attachProcess, options.RunAsRoot, options.UseLldbServer);
        if (gdbServer == null)
            throw new Exception("Cannot start gdbserver!");
        _LogSink?.AddSource(GdbLogSink.LogSource.GdbServer, GdbLogSink.LogLevel.Info, gdbServer, null);

        // In launch mode the PID is read from the server's output, either the text after "created;
        // pid = " up to the newline or the number in "Launched '...' as process N...". For
        // example, "...created; pid = 4321" followed by a newline gives 4321. Polling every 100 ms
        // stops when the server exits or after 10 seconds, which leaves pid at 0 and logs a
        // warning.
        if (pid == 0)
        {
            string pidMarker = "created; pid = ";
            DateTime startTime = DateTime.Now;
            Regex launchedRegex = new Regex("Launched '.*' as process ([0-9]+)\\.\\.\\.");
            while (gdbServer.IsRunning)
            {
                string allText = gdbServer.AllText;
                if (allText != null)
                {
                    int start = allText.IndexOf(pidMarker);
                    if (start != -1)
                    {
                        start += pidMarker.Length;
                        int end = allText.IndexOf('\n', start);
                        if (start != -1 && end != -1 && int.TryParse(allText.Substring(start, end - start).Trim(), out pid))
                            break;
                    }
                    else
                    {
                        Match match = launchedRegex.Match(allText);
                        if (match.Success)
                        {
                            pid = int.Parse(match.Groups[1].Value);
                            break;
                        }
                    }
                }
                if ((DateTime.Now - startTime).TotalMilliseconds > 10000)
                {
                    Diagnostics2.Log.Info("Warning: cannot detect the PID of the launched Android tool");
                    break;
                }
                Thread.Sleep(100);
            }
        }

        progress.CompleteStage(LaunchStage.StartPortForwarding);
        if (!adb.ForwardTcpPort(localPort, remotePort))
            throw new DebugSessionException("Cannot start port forwarding. Please change TCP ports in Android project settings.");

        // The sysroot uses obj\local or libs, without the alternate library directory that app
        // debugging also tries.
        string mkSearchDir = Path.Combine(_ProjectDir, "obj\\local");
        if (!Directory.Exists(mkSearchDir))
        {
            string mkAlternativeSearchDir = Path.Combine(_ProjectDir, "libs");
            if (Directory.Exists(mkAlternativeSearchDir))
                mkSearchDir = mkAlternativeSearchDir;
        }
        string setupScriptPath = Path.Combine(_ProjectDir, "libs\\" + abi + "\\gdb.setup");
        string sysroot = mkSearchDir + "\\" + abi;

        return new LaunchResult
        {
            LocalPort = localPort,
            RemotePort = remotePort,
            GdbServerLocalPath = symbolFile,
            LocalLaunchDirectory = cache.CacheDirectory,
            LibraryDirectory = sysroot,
            GdbSetupPath = setupScriptPath,
            Abi = abi,
            GdbServerProcess = gdbServer,
            ProcessTarget = null,
            Device = _PreferredDevice,
            PackageName = options.ExecutableName,
            RunAsUser = options.RunAsRoot ? "root" : options.UserId,
            LinkerLibrary = linkerPatch,
            ProcessId = pid,
            ProcessIds = new HashSet<int> { pid },
            LinkerMode = workaroundMode,
            AttachProcess = attachProcess,
            ControlPort = options.UseLldbServer ? localPort + PortOffset : 0,
        };
    }

    /// <summary>
    /// Opens the SDK manager. Write access to the SDK directory is probed with a GUID-named file;
    /// if writing fails on Windows major version 6 or later, the tool starts elevated through the
    /// runas verb. JAVA_HOME is set in this process's environment so the child inherits it.
    /// sdkmanager is preferred, then android.bat in a hidden window, and with neither the user may
    /// open the settings form.
    /// </summary>
    public static void StartAndroidTool()
    {
        string sdkManager = SdkTools.SdkManagerPath;
        string androidBat = SdkTools.AndroidBatPath;

        bool winReadOnly = false;

        string sdkPath = AppHost.ActionRunner.Settings.Android.Tools.SDKPath;
        Guid guid = Guid.NewGuid();
        string testFileName = Path.Combine(sdkPath, guid.ToString() + ".txt");

        try
        {
            File.WriteAllText(testFileName, "testing write access...");
        }
        catch
        {
            winReadOnly = true;
        }
        finally
        {
            try
            {
                File.Delete(testFileName);
            }
            catch
            {
            }
        }

        Environment.SetEnvironmentVariable("JAVA_HOME", AppHost.ActionRunner.Settings.Android.Tools.JDKPath);

        ProcessStartInfo startInfo;
        if (File.Exists(sdkManager))
        {
            startInfo = new ProcessStartInfo(sdkManager);
        }
        else if (File.Exists(androidBat))
        {
            startInfo = new ProcessStartInfo();
            startInfo.FileName = androidBat;
            startInfo.WorkingDirectory = Path.GetDirectoryName(androidBat);
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.CreateNoWindow = true;
        }
        else
        {
            if (AppHost.Invoke<bool>(() => Dialogs2.AskYesNo("Android SDK path is not set correctly. Do you want to set it now?")))
            {
                using (var form = new AndroidSettingsForm())
                    form.ShowDialogTracked();
            }
            return;
        }

        if (winReadOnly && Environment.OSVersion.Version.Major >= 6)
            startInfo.Verb = "runas";

        Process.Start(startInfo);
    }

    /// <summary>
    /// Callback form of project-based device lookup, used by the staged run in _SelectDevice.
    /// </summary>
    private AdbClient.Device _GetDeviceFromProject(LaunchProgress progress)
    {
        return _GetDeviceByNameFromProjectSettings(progress, _ProjectSettings, null);
    }

    /// <summary>
    /// Identifies the debugged app process so it can be tracked later.
    /// </summary>
    public class ProcessTarget
    {
        public string PackageName;
        public int ProcessId;
        public AdbClient.Device Device;
    }

    /// <summary>
    /// Logcat listener for the on-device launcher path. It waits for the session's marker line,
    /// then for a launcher report whose PID matches the target. It then forwards a free local port
    /// to the reported control port and sends a length-prefixed control block holding the server
    /// port(s) and path. The open TcpClient stays in controlClient, and Close disposes only the
    /// logcat stream.
    /// </summary>
    public class GdbServerLauncherClient : ILineListener
    {
        private readonly string divider;
        private readonly int expectedPid;
        private readonly bool requiresLldbSupport;
        public RunOptions streamSession;
        /// <summary>
        /// The version-1 block is a 4-byte server port followed by the UTF-8 path, and the
        /// version-2 block inserts the secondary port after that port. For port 5039 and a 17-byte
        /// path the blocks are 21 and 25 bytes. BitConverter writes integers in machine byte order.
        /// </summary>
        private readonly byte[] legacyControlBlock;
        private readonly byte[] controlBlock;
        public TcpClient controlClient;
        /// <summary>
        /// Moves from Initial to DividerFound to Completed and never goes back; lines after
        /// Completed are only logged.
        /// </summary>
        private State state;
        private readonly AdbClient.Device device;
        private string gdbServerPath;
        private readonly int alternativePid;

        public GdbServerLauncherClient(int expectedPid, int alternativePid, string divider, string gdbServerPath, int gdbServerPort, AdbClient.Device device, int secondaryPort)
        {
            this.expectedPid = expectedPid;
            this.alternativePid = alternativePid;
            this.divider = divider;
            this.device = device;
            this.gdbServerPath = gdbServerPath;
            byte[] pathBytes = Encoding.UTF8.GetBytes(gdbServerPath);
            legacyControlBlock = new byte[pathBytes.Length + 4];
            BitConverter.GetBytes(gdbServerPort).CopyTo(legacyControlBlock, 0);
            pathBytes.CopyTo(legacyControlBlock, 4);
            controlBlock = new byte[pathBytes.Length + 8];
            BitConverter.GetBytes(gdbServerPort).CopyTo(controlBlock, 0);
            BitConverter.GetBytes(secondaryPort).CopyTo(controlBlock, 4);
            pathBytes.CopyTo(controlBlock, 8);
            if (secondaryPort != 0)
                requiresLldbSupport = true;
        }

        /// <summary>
        /// Called for each logcat line. Lines before the marker are ignored, so reports from older
        /// sessions cannot match.
        /// </summary>
        public void LineReceived(CommandChannel channel, SwitchState stream, string line)
        {
            var log = Diagnostics2.DebugLog;
            {
                log?.Info(string.Format("[gdbserver launcher client ({0})] line: ", state) + line);
                if (state == State.Initial)
                {
                    if (line.Contains(divider))
                    {
                        log?.Info("[gdbserver launcher client] found divider");
                        log?.Info(string.Format("[gdbserver launcher client] expected PID: {0}", expectedPid));
                        state = State.DividerFound;
                        return;
                    }
                }
                else if (state == State.DividerFound)
                {
                    MeldeTia.SerializableRegex primaryRegex = VisualGDB.Backend.RegularExpressionCollection.Instance.Android.GDBServerLaunchedManually;
                    MeldeTia.SerializableRegex secondaryRegex = VisualGDB.Backend.RegularExpressionCollection.Instance.Android.GDBServerLaunchedManually2;
                    // A match of the primary regex implies protocol 1, while the secondary regex
                    // carries the version in group 3. In both, group 1 is the PID and group 2 the
                    // control port.
                    int protocolVersion = 1;
                    RegexMatch match = primaryRegex.Match(line);
                    if (!match.Success)
                    {
                        match = secondaryRegex.Match(line);
                        if (match.Success)
                            protocolVersion = int.Parse(match.Groups[3].Value);
                    }
                    if (match.Success)
                    {
                        if (protocolVersion < 2 && requiresLldbSupport)
                            throw new Exception("You are using an old version of the gdbserver launcher that does not support LLDB. Please replace it with the latest gdbserver_launcher.c file from the VisualGDB directory.");

                        log?.Info(string.Format("[gdbserver launcher client] found PID {0}, expected PID {1}", match.Groups[1].Value, expectedPid));
                        int pid = int.Parse(match.Groups[1].Value);
                        // The report is accepted for the target PID or its parent; holding Shift
                        // accepts any PID.
                        bool pidMatches = pid == expectedPid || alternativePid != 0 && pid == alternativePid;
                        if (!pidMatches && (Control.ModifierKeys & Keys.Shift) != Keys.None)
                        {
                            pidMatches = true;
                            log?.Info("[gdbserver launcher client] shift held, bypassing the PID check");
                        }
                        if (pidMatches)
                        {
                            // The state moves to Completed before connecting, so a connection
                            // failure is logged and not retried.
                            state = State.Completed;
                            log?.Info("[gdbserver launcher client] found launch report");
                            int controlPort = int.Parse(match.Groups[2].Value);
                            log?.Info(string.Format("[gdbserver launcher client] control port = {0}", controlPort));
                            try
                            {
                                AdbClient adb = new AdbClient(SdkTools.AdbPath, null);
                                adb.SelectedDevice = device;
                                log?.Info("[gdbserver launcher client] creating local listener");
                                // Binding port 0 lets the OS choose a free port; the listener is
                                // stopped at once and that number is reused for adb forwarding.
                                TcpListener listener = new TcpListener(0);
                                listener.Start();
                                int localPort = (listener.LocalEndpoint as IPEndPoint).Port;
                                listener.Stop();
                                log?.Info(string.Format("[gdbserver launcher client] local port: {0}. starting forwarding", localPort));
                                adb.ForwardTcpPort(localPort, controlPort);
                                log?.Info(string.Format("Connecting to port {0}...", localPort));
                                TcpClient client = new TcpClient("localhost", localPort);
                                log?.Info("sending control block (gdbserver=" + gdbServerPath + ")...");
                                byte[] block = protocolVersion >= 2 ? controlBlock : legacyControlBlock;
                                // The block length is written first as a 4-byte integer, followed
                                // by the block itself.
                                client.GetStream().Write(BitConverter.GetBytes(block.Length), 0, 4);
                                client.GetStream().Write(block, 0, block.Length);
                                controlClient = client;
                                log?.Info("control block sent...");
                                return;
                            }
                            catch (Exception ex)
                            {
                                log?.Info("[gdbserver launcher client] error: " + ex.Message);
                                return;
                            }
                        }
                    }
                }
            }
        }

        public void SessionTerminated(CommandChannel channel, int? exitCode)
        {
        }

        public void Close()
        {
            streamSession?.Dispose();
        }

        private enum State
        {
            Initial = 0,
            DividerFound = 1,
            Completed = 2,
        }
    }

    /// <summary>
    /// Everything the debugger front end needs: ports, local files and directories, the ABI, server
    /// processes, target PIDs, the linker workaround and, on the launcher path, the client session.
    /// ControlPort is nonzero only for LLDB.
    /// </summary>
    public class LaunchResult
    {
        public int LocalPort;
        public int RemotePort;
        public string GdbServerLocalPath;
        public string SharedDataDirectory;
        public string PackageName;
        public string RunAsUser;
        public string LocalLaunchDirectory;
        public string GdbSetupPath;
        public string Abi;
        public string LibraryDirectory;
        public int ProcessId;
        public ProcessTarget ProcessTarget;
        public CommandArgs2 GdbServerProcess;
        public PatchLocator.PatchRecord LinkerLibrary;
        public AdbClient.Device Device;
        public AndroidDebugSubsystemSettings.LinkerWorkaroundMode LinkerMode;
        public GdbServerLauncherClient Session;
        public HashSet<int> ProcessIds;
        public CommandArgs2 AttachProcess;
        public int ControlPort;
    }

    /// <summary>
    /// Outcome of the process scan and of the relaunch/attach decision; MainProcess is a running
    /// gdbserver and AppProcess the main app process.
    /// </summary>
    private class ProcessSearchResult
    {
        public AdbClient.ProcessInfo MainProcess;
        public AdbClient.ProcessInfo AppProcess;
        public bool Relaunch;
        public string ServiceProcessName;
        public List<AdbClient.ProcessRecord> ServiceProcesses = new List<AdbClient.ProcessRecord>();
    }

    /// <summary>
    /// Launch settings. The constructor fixes the readonly fields, and the remaining booleans start
    /// false and are set afterwards. Using the launcher forces ShouldTrackTarget to false.
    /// </summary>
    public struct LaunchOptions
    {
        public readonly bool ShouldTrackTarget;
        public readonly bool PackageInstalled;
        public readonly string ExtraArguments;
        public readonly string StartupActivity;
        public readonly TriState DebugMode;
        public readonly string CustomExecutable;
        public readonly bool UseLauncher;
        public readonly AppProcessExecutableType ProcessType;
        public readonly Transformer<string, string> AbiResolver;
        public bool AllowNonDebuggable;
        public bool AllowUninstall;
        public bool UseLldb;

        public LaunchOptions(bool shouldTrackTarget, bool packageInstalled, string extraArguments, string startupActivity, TriState debugMode, string customExecutable, AppProcessExecutableType processType, Transformer<string, string> abiResolver, bool useLauncher)
        {
            UseLldb = false;
            ShouldTrackTarget = shouldTrackTarget;
            PackageInstalled = packageInstalled;
            ExtraArguments = extraArguments;
            StartupActivity = startupActivity;
            DebugMode = debugMode;
            CustomExecutable = customExecutable;
            UseLauncher = useLauncher;
            ProcessType = processType;
            AllowUninstall = false;
            AbiResolver = abiResolver;
            AllowNonDebuggable = false;
            if (useLauncher)
                ShouldTrackTarget = false;
        }
    }

    /// <summary>
    /// Standalone executable settings; DeviceDirectory, WorkingDirectory and GdbServerPath are
    /// writable so that defaults can be filled in, and UseLldbServer starts false.
    /// </summary>
    public struct StandaloneExeOptions
    {
        public readonly string ExecutableName;
        public string DeviceDirectory;
        public string WorkingDirectory;
        public readonly string Arguments;
        public readonly ModifiedEnvirionment Environment;
        public readonly bool SkipDeployment;
        public string GdbServerPath;
        public readonly string UserId;
        public readonly int NdkVersion;
        public readonly AndroidDebugSubsystemSettings.StandaloneExeDebugSettings.DebugStartMode StartMode;
        public readonly bool RunAsRoot;
        public readonly Transformer<string, string> StartupOverrides;
        public bool UseLldbServer;

        public StandaloneExeOptions(string executableName, string deviceDirectory, string workingDirectory, string arguments, ModifiedEnvirionment environment, bool skipDeployment, string gdbServerPath, string userId, int ndkVersion, AndroidDebugSubsystemSettings.StandaloneExeDebugSettings.DebugStartMode startMode, bool runAsRoot, Transformer<string, string> startupOverrides)
        {
            ExecutableName = executableName;
            DeviceDirectory = deviceDirectory;
            WorkingDirectory = workingDirectory;
            Arguments = arguments;
            Environment = environment;
            SkipDeployment = skipDeployment;
            GdbServerPath = gdbServerPath;
            UserId = userId;
            NdkVersion = ndkVersion;
            StartMode = startMode;
            RunAsRoot = runAsRoot;
            StartupOverrides = startupOverrides;
            UseLldbServer = false;
        }
    }

    /// <summary>
    /// Progress reporter without UI. All reports are ignored, it never reports an abort, and GUI
    /// actions run synchronously on the calling thread; nothing in this class raises Aborted.
    /// </summary>
    public class ImmediateProgressReporter : IItemizedProgressReporter, IGuiThreadInvoker
    {
        public void ReportTaskProgress(string text = null)
        {
        }

        public void ReportTaskProgress(long done, long total, string text = null)
        {
        }

        public int CurrentStage
        {
            get { return 0; }
            set { }
        }

        public void SkipCurrentTask()
        {
        }

        public void ReportTaskCompletion(bool success)
        {
        }

        public void FlagTaskAsSkipped(int index)
        {
        }

        public void AppendLogLine(string line)
        {
        }

        public bool IsAborted
        {
            get { return false; }
        }

        public event ThreadStart Aborted;

        public bool ThrowIfCanceled
        {
            get { return false; }
            set { }
        }

        public void QueueGUIAction(Action action)
        {
            action();
        }

        public _Result InvokeGUIAction<_Result>(ResultCallback2<_Result> callback)
        {
            return callback();
        }
    }

    /// <summary>
    /// Feeds the process picker from adb; the device is queried when GetProcesses is called, and
    /// entries are mapped lazily.
    /// </summary>
    private class DeviceProcessProvider : IProcessSource
    {
        private AdbClient adb;

        public DeviceProcessProvider(AdbClient adb)
        {
            this.adb = adb;
        }

        public IEnumerable<ProcessEntry> GetProcesses()
        {
            return ArrayComparer.SelectLazy<AdbClient.ProcessInfo, ProcessEntry>(adb.GetProcesses(), p => new ProcessEntry(p.Name, p.ProcessId));
        }
    }

    /// <summary>
    /// A handler sets skipInstallation to true to skip pushing the APK to that device.
    /// </summary>
    public delegate void PreInstallHandler(string deviceSerial, string apkFile, ref bool skipInstallation);

    public delegate void MainActivityHandler(string deviceSerial, bool succeeded);
}
