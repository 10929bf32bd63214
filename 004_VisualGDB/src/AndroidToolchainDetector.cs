using System.Windows.Forms;
using ZalmeZa.Building;
using System.IO;
using Microsoft.Win32;
using VisualGDBExpressions;
using VisualGDB;

/// <summary>
/// Detects availability of various Android development tools
/// </summary>
public class AndroidToolchainDetector
{
    /// <summary>
    /// Read on every access, so the checks always reflect the current settings.
    /// </summary>
    private VisualGDB.VisualGDBSettings CurrentVSGDBSettings
    {
        get { return AppHost.ActionRunner.Settings; }
    }


    /// <summary>
    /// Checks whether any Android SDK is installed
    /// </summary>
    public bool HasSdk
    {
        get
        {
            // A null or invalid SDK path throws inside the path calls; the catch turns that into
            // false.
            try { return File.Exists(SdkTools.GetAdbPath(CurrentVSGDBSettings.Android.Tools.SDKPath)); }
            catch { return false; }
        }
    }

    /// <summary>
    /// Checks whether Android NDK is installed
    /// </summary>
    public bool HasNdk
    {
        get
        {
            // Needs both adb from the SDK and ndk-gdb (with or without ".cmd") in the NDK folder,
            // so with no SDK this is false even when the NDK is present.
            try { return File.Exists(SdkTools.GetAdbPath(CurrentVSGDBSettings.Android.Tools.SDKPath)) && (File.Exists(Path.Combine(CurrentVSGDBSettings.Android.Tools.NDKPath, "ndk-gdb")) || File.Exists(Path.Combine(CurrentVSGDBSettings.Android.Tools.NDKPath, "ndk-gdb.cmd"))); }
            catch { return false; }
        }
    }

    /// <summary>
    /// Checks whether ANT and JDK are installed
    /// </summary>
    public bool HasAnt
    {
        get
        {
            try
            {
                // javac is required as well, because Ant cannot build without a JDK.
                return File.Exists(Path.Combine(CurrentVSGDBSettings.Android.Tools.JDKPath, @"bin\javac.exe")) &&
                    File.Exists(Path.Combine(CurrentVSGDBSettings.Android.Tools.ANTPath, @"bin\ant.cmd"));
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// Checks whether stand-alone JDK is installed
    /// </summary>
    public bool HasJdk
    {
        get
        {
            try
            {
                return File.Exists(Path.Combine(CurrentVSGDBSettings.Android.Tools.JDKPath, @"bin\javac.exe"));
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// A shared instance; it holds no state of its own.
    /// </summary>
    public static AndroidToolchainDetector Instance = new AndroidToolchainDetector();
}
