using Xunit;

public class AndroidDebugContextTests
{
    /// <summary>
    /// The LogCat window follows an Android session by the context that the session reports: for
    /// an Android GDB session it carries the device and the launched process, for any other GDB
    /// session it is the plain program context.
    /// </summary>
    [Fact]
    public void AnAndroidSessionReportsItsDeviceAndProcess()
    {
        var device = new AdbClient.Device { Serial = "emulator-5554" };
        var launch = new AndroidLauncher.LaunchResult { Device = device, ProcessId = 4321 };
        var android = new GdbCompletionHost(new AndroidTarget(new GDBController.GDBSettings(), launch, false, false, default(VisualGDB.Backend.Subsystems.Debugging.AndroidDebugSubsystemSettings.LinkerWorkaroundMode), null));

        var context = Assert.IsType<AndroidDebugContext>(android.GetCommandContext());
        Assert.Same(device, context.GetDevice());
        Assert.Equal(4321, context.GetProcessId());

        var plain = new GdbCompletionHost(new GdbSession2(new GDBController.GDBSettings(), GdbSessionTests.GdbPatterns()));
        Assert.IsType<GdbProgramContext>(plain.GetCommandContext());
    }
}
