using System;
using System.IO;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using Xunit;

/// <summary>
/// The debug launch of a kernel-extension project: the launch context hands it to the project's
/// KEXT debug subsystem, whose session needs the Linux edition, so without a licence it ends as a
/// cancellation before any machine is contacted.
/// </summary>
public class KextLaunchTests
{
    [Fact]
    public void AKernelExtensionLaunchGoesToItsDebugSubsystemAndStopsAtTheEditionCheck()
    {
        string dir = Path.Combine(Path.GetTempPath(), "kextlaunch-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        var settings = new VisualGDBProjectSettings2(Path.Combine(dir, "driver.vgdbsettings")) { Project = new WindowsProjectSubsystemSettings(), Debug = new KEXTDebugSubsystemSettings() };

        using (var context = new DebugLaunchContext(settings, null, new GDBSessionLaunchOptions(), null, LaunchMode.Default, PathSegments.ContextKind.Default))
            Assert.Throws<OperationCanceledException>(() => context.q);
    }
}
