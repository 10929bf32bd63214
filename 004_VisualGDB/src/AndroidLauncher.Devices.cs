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

/// <summary>
/// The launcher's device lookups and the staged progress that every launch step runs under: the
/// custom actions that copy files to and from a device (ProcessSignals) and the adb client find a
/// device by its serial, and the logcat window picks and releases one.
/// </summary>
internal partial class AndroidLauncher
{
    /// <summary>
    /// Unlike the project-based lookup, a preferred serial that is not connected is an error, not a
    /// reason to ask. With several devices and no serial, the chooser runs. Closing it cancels.
    /// </summary>
    public static AdbClient.Device FindDeviceBySerial(string preferredDeviceName)
    {
        List<AdbClient.Device> devices = new AdbClient(SdkTools.AdbPath, null).GetDevices();
        if (devices == null)
            throw new Exception("Cannot query Android device list. Please run \"adb devices\" manually and examine the output.");
        if (devices.Count == 0)
            throw new Exception("No Android devices found. Please start the simulator or connect a device with debugging enabled.");

        if (!string.IsNullOrEmpty(preferredDeviceName))
        {
            foreach (var d in devices)
                if (d.Serial == preferredDeviceName)
                    return d;
            throw new Exception("Android device " + preferredDeviceName + " not found! Please try reconnecting the device.");
        }
        if (devices.Count == 1)
            return devices[0];

        bool dummy;
        var chosen = DeviceChooser.o(devices, out dummy, true);
        if (chosen == null)
            throw new OperationCanceledException();
        return chosen;
    }

    public static void ReleaseDevice(AdbClient.Device device)
    {
        string adbPath = SdkTools.AdbPath;
        if (!File.Exists(adbPath))
            throw new Exception(adbPath + " does not exist!");

        AdbClient adb = new AdbClient(adbPath, null);
        adb.ClearLogcat(device);
    }

    /// <summary>
    /// Device choice: a lone device is always used, even if the project names another. Next comes
    /// the project's saved PreferredDevice, and only when none is saved, preferredDeviceName. If
    /// neither matches, the user chooses. Devices whose details failed to load are reported through
    /// GUI messages, but they stay in the list.
    /// </summary>
    static AdbClient.Device _GetDeviceByNameFromProjectSettings(LaunchProgress progress, VisualGDBProjectSettings2 project, string preferredDeviceName = null)
    {
        progress.CompleteStage(LaunchStage.LocateDevice);
        List<AdbClient.Device> devices = progress.device.GetDevices();
        if (devices == null)
            throw new Exception("Cannot query Android device list. Please run \"adb devices\" manually and examine the output.");
        if (devices.Count == 0)
            throw new Exception("No Android devices found. Please start the simulator or connect a device with debugging enabled.");

        foreach (var d in devices)
        {
            if (d.Exception != null)
            {
                if (d.IsEmulator)
                    ((IGuiThreadInvoker)progress.progressReporter).QueueGUIAction(() => Dialogs2.ShowWarning("Failed to retrieve device information for " + d.DisplayName + ". " + d.Exception.Message + ". Please ensure that your firewall is not blocking the port used by Android emulator."));
                else
                    ((IGuiThreadInvoker)progress.progressReporter).QueueGUIAction(() => Dialogs2.ShowWarning("Failed to retrieve device information for " + d.DisplayName + ". " + d.Exception.Message + "."));
            }
        }

        if (devices.Count == 1)
            return devices[0];

        AndroidDebugSubsystemSettings androidSettings = null;
        if (project != null)
            androidSettings = project.Debug as AndroidDebugSubsystemSettings;

        if (androidSettings != null && androidSettings.PreferredDevice != null)
        {
            foreach (var d in devices)
                if (d.Serial == androidSettings.PreferredDevice)
                    return d;
        }
        else if (!string.IsNullOrEmpty(preferredDeviceName))
        {
            foreach (var d in devices)
                if (d.Serial == preferredDeviceName)
                    return d;
        }

        bool newSetting = false;
        AdbClient.Device chosen = ((IGuiThreadInvoker)progress.progressReporter).InvokeGUIAction(() => DeviceChooser.o(devices, out newSetting, project != null));
        if (chosen == null)
            throw new OperationCanceledException();

        // The chooser's "remember" option is stored only when Android debug settings exist, and
        // the project is saved immediately.
        if (newSetting && androidSettings != null)
        {
            androidSettings.PreferredDevice = chosen.Serial;
            project.TrySave();
        }

        return chosen;
    }

    private static _ReturnType _RunLaunchStages<_ReturnType>(string adbPath, LaunchStep<_ReturnType> taskHandler, List<string> logLines, string info, params LaunchStage[] stages)
    {
        var adb = new AdbClient(adbPath, null);
        ItemizedAction<_ReturnType> task = reporter =>
        {
            // Subscribing first and then checking IsAborted also cancels adb when the abort
            // happened before the handler was attached.
            reporter.Aborted += adb.Cancel;
            if (reporter.IsAborted)
                adb.Cancel();

            // All adb output goes to the progress log. When a caller passes logLines, the output
            // is copied there as well.
            adb.OutputReceived += (source, line) => reporter.AppendLogLine(line);
            if (logLines != null)
                adb.OutputReceived += (source, line) => logLines.Add(line);

            LaunchProgress progress = new LaunchProgress(stages);
            progress.progressReporter = reporter;
            progress.device = adb;
            return taskHandler(progress);
        };

        return AppHost.ActionRunner.RunItemized<_ReturnType>(task, info, default(ErrorHandler), ArrayComparer.SelectToArray<LaunchStage, string>(stages, LaunchProgress.DescribeStage));
    }

    public static AdbClient.Device PickDevice(VisualGDBProjectSettings2 project = null, string preferredName = null)
    {
        string adbPath = SdkTools.AdbPath;
        if (!File.Exists(adbPath))
            throw new Exception(adbPath + " does not exist!");
        return _RunLaunchStages<AdbClient.Device>(adbPath, p => _GetDeviceByNameFromProjectSettings(p, project, preferredName), null, "Finding Android devices...", new[] { LaunchStage.LocateDevice });
    }

    public static void LaunchWithDevicePicker(LogcatControl logcat)
    {
        string adbPath = SdkTools.AdbPath;
        if (!File.Exists(adbPath))
            throw new Exception(adbPath + " does not exist!");
        AdbClient.Device device = _RunLaunchStages<AdbClient.Device>(adbPath, p => _GetDeviceByNameFromProjectSettings(p, null, null), null, "Finding Android devices...", new[] { LaunchStage.LocateDevice });
        AdbClient adb = new AdbClient(adbPath, null);
        adb.StartLogcat(logcat, device);
    }

    /// <summary>
    /// Runs an empty shell command on a device the user picks.
    /// </summary>
    public static void ShowDevices()
    {
        string adbPath = SdkTools.AdbPath;
        if (!File.Exists(adbPath))
            throw new Exception(adbPath + " does not exist!");

        AdbClient.Device device = PickDevice(null, null);
        AdbClient adb = new AdbClient(adbPath, null);
        adb.RunShellCommand(device, "");
    }

    private class LaunchProgress
    {
        private int[] stageIndices;
        public IItemizedProgressReporter progressReporter;
        public AdbClient device;

        /// <summary>
        /// Maps each LaunchStage value to its position in the list shown by the progress reporter.
        /// Stages missing from the list keep position 0, so CompleteStage and SkipStage treat them
        /// as already passed and do nothing. Only enum values below 16 are recorded.
        /// </summary>
        public LaunchProgress(LaunchStage[] stages)
        {
            stageIndices = new int[16];
            int index = 0;
            foreach (LaunchStage stage in stages)
            {
                int id = (int)stage;
                if (id < stageIndices.Length)
                    stageIndices[id] = index;
                index++;
            }
        }

        public static string DescribeStage(LaunchStage stage)
        {
            switch (stage)
            {
                case LaunchStage.LocateDevice:
                    return "Locating Android device...";
                case LaunchStage.UninstallApp:
                    return "Uninstalling App...";
                case LaunchStage.InstallApk:
                    return "Installing APK file...";
                case LaunchStage.LaunchApp:
                    return "Launching App...";
                case LaunchStage.SearchPrevious:
                    return "Searching for previous instances...";
                case LaunchStage.SyncLibraries:
                    return "Synchronizing shared libraries...";
                case LaunchStage.CheckUserId:
                    return "Checking for default user ID...";
                case LaunchStage.StopPrevious:
                    return "Stopping previous instances...";
                case LaunchStage.DetectAppDirectory:
                    return "Detecting app directory...";
                case LaunchStage.RetrieveAbi:
                    return "Retrieving device ABI...";
                case LaunchStage.VerifyGdbServer:
                    return "Verifying gdbserver installation...";
                case LaunchStage.WaitForApp:
                    return "Waiting for the App to start...";
                case LaunchStage.StartGdbServer:
                    return "Starting gdbserver...";
                case LaunchStage.StartPortForwarding:
                    return "Starting port forwarding...";
                case LaunchStage.DeployCustomExe:
                    return "Deploying custom executable...";
                case LaunchStage.DeployGdbServer:
                    return "Deploying gdbserver...";
                default:
                    return "Preparing...";
            }
        }

        /// <summary>
        /// Marks the current task as done, then skips tasks until the reporter reaches the position
        /// of the given stage. Example: with the list [LocateDevice, SearchPrevious, CheckUserId]
        /// and the reporter at 0, CompleteStage(CheckUserId) completes task 0 and skips task 1.
        /// Stages at or before the current position are ignored, so stages may be completed out of
        /// order without moving backwards.
        /// </summary>
        public void CompleteStage(LaunchStage stage)
        {
            if (progressReporter == null)
                return;
            if ((int)stage > stageIndices.Length)
                return;
            int index = stageIndices[(int)stage];
            if (index <= progressReporter.CurrentStage)
                return;
            progressReporter.ReportTaskCompletion(true);
            while (index > progressReporter.CurrentStage)
                progressReporter.SkipCurrentTask();
        }

        /// <summary>
        /// Flags a later task as skipped without advancing the current task. Stages already reached
        /// are left alone.
        /// </summary>
        public void SkipStage(LaunchStage stage)
        {
            if (progressReporter == null)
                return;
            if ((int)stage > stageIndices.Length)
                return;
            int index = stageIndices[(int)stage];
            if (index <= progressReporter.CurrentStage)
                return;
            progressReporter.FlagTaskAsSkipped(index);
        }

        public void LogMessage(string text)
        {
            progressReporter?.AppendLogLine(text);
            try
            {
                WriteToLog(text);
            }
            catch
            {
            }
        }

        private void WriteToLog(string text)
        {
            Diagnostics2.Log.Info(text);
        }
    }

    private delegate _ReturnType LaunchStep<_ReturnType>(LaunchProgress progress);

    /// <summary>
    /// Values index the 16-entry position table in LaunchProgress, so new stages must stay below 16
    /// to be mapped.
    /// </summary>
    private enum LaunchStage
    {
        LocateDevice = 0,
        UninstallApp = 1,
        InstallApk = 2,
        LaunchApp = 3,
        SearchPrevious = 4,
        SyncLibraries = 5,
        CheckUserId = 6,
        StopPrevious = 7,
        DetectAppDirectory = 8,
        RetrieveAbi = 9,
        VerifyGdbServer = 10,
        WaitForApp = 11,
        StartGdbServer = 12,
        StartPortForwarding = 13,
        DeployCustomExe = 14,
        DeployGdbServer = 15,
        Finalize = 16,
    }
}
