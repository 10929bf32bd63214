/*
 * Three unrelated pieces of the Android debug launch are checked here. An AndroidLaunchSession
 * built over a throwaway settings file is made to apply settings and must throw
 * OperationCanceledException. AndroidLauncher.GetAbiFallbacks must map an ABI name to the folders
 * tried after it. AdbClient.KillProcess must pass the selected device's serial and the package to
 * adb, which is replaced by a shell script that records its arguments, so the exact command line
 * is compared without any device. The tests share no state, and each one that needs files makes
 * its own temporary folder.
 */
using System;
using System.IO;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Backend.Subsystems.Settings;
using Xunit;

/// <summary>
/// The debug launch of an Android app (AndroidLaunchSession): without a licence for it the launch
/// ends as a cancellation before a device is looked for or GDB is started; the launcher's choice
/// of the project's library folder for the device's ABI; a process killed on the chosen device.
/// </summary>
public class AndroidLaunchTests
{
    /// <summary>
    /// Fixed answers, enough to construct the session: an application, reinstall forced with
    /// TriState.True, debuggable builds only, binaries under $(ProjectDir)/bin, and no manifest or
    /// library directories.
    /// </summary>
    class App : ApkLocator
    {
        public bool IsApplication => true;
        public TriState ReinstallMode => TriState.True;
        public bool AllowNonDebuggable => false;
        public string[] LibrarySearchPaths => null;
        public string BinaryDirectory => "$(ProjectDir)/bin";
        public string GetManifestPath(BuildEnvironment environment) => null;
        public string[] GetLibraryDirectories(PathSegments project) => null;
    }

    [Fact]
    public void AnAndroidLaunchStopsAtTheEditionCheckBeforeADeviceIsUsed()
    {
        string dir = Path.Combine(Path.GetTempPath(), "androidlaunch-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        var debug = new AndroidDebugSubsystemSettings();
        var settings = new VisualGDBProjectSettings2(Path.Combine(dir, "app.vgdbsettings")) { Project = new WindowsProjectSubsystemSettings(), Debug = debug };

        using (var context = new DebugLaunchContext(settings, null, new GDBSessionLaunchOptions(), null, LaunchMode.Default, PathSegments.ContextKind.Default))
        using (var session = new AndroidLaunchSession(context, debug, context.LaunchOptions, new LaunchTarget { ProjectPath = "$(ProjectDir)" }, new App(), null, 0))
        {
            // ApplySettings is where the launch is refused. Profile stays null afterwards, which
            // shows the cancellation came before a launch profile was set.
            Assert.Throws<OperationCanceledException>(() => session.ApplySettings(new DebugCustomizationSettings(), false));
            Assert.Null(session.Profile);
        }
    }

    [Fact]
    public void TheLibraryFolderOfAnAbiFallsBackToItsBaseNameAndForArm64ToTheLegacyArmFolders()
    {
        // The boolean decides whether the legacy ARM folders follow. armeabi-v7a gives just its
        // base name armeabi. arm64-v8a gives arm64 with false, and arm64 then armeabi-v7a then
        // armeabi with true. x86 has no fallback at all.
        Assert.Equal(new[] { "armeabi" }, AndroidLauncher.GetAbiFallbacks("armeabi-v7a", true));
        Assert.Equal(new[] { "arm64" }, AndroidLauncher.GetAbiFallbacks("arm64-v8a", false));
        Assert.Equal(new[] { "arm64", "armeabi-v7a", "armeabi" }, AndroidLauncher.GetAbiFallbacks("arm64-v8a", true));
        Assert.Empty(AndroidLauncher.GetAbiFallbacks("x86", true));
    }

    [Fact]
    public void AProcessIsKilledOnTheSelectedDevice()
    {
        string dir = Path.Combine(Path.GetTempPath(), "adbkill-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        string adb = Path.Combine(dir, "adb");
        // The script echoes all its arguments, space-joined, into a file named after itself plus
        // .args, so the adb command line AdbClient builds can be read back.
        File.WriteAllText(adb, "#!/bin/sh\necho \"$@\" > \"$0.args\"\n");
        // The script must carry the execute bit to be started as adb, so this step needs a host
        // with chmod.
        System.Diagnostics.Process.Start("chmod", "+x " + adb).WaitForExit();

        new AdbClient(adb) { SelectedDevice = new AdbClient.Device { Serial = "emulator-5556" } }.KillProcess(42, "com.example.app");

        // -s picks the device by its serial, run-as runs the command as the app package, and kill
        // -9 sends SIGKILL to process 42.
        Assert.Equal("-s emulator-5556 shell run-as com.example.app kill -9 42", File.ReadAllText(adb + ".args").Trim());
        Directory.Delete(dir, true);
    }
}
