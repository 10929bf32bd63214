using System.IO;
using VisualGDB;
using Xunit;
using ZalmeZa.Commands;

[Collection("AppHost")]
public class WslConnectionTests
{
    [Fact]
    public void AConnectionToALinuxSubsystemHostRunsCommandsInTheDistribution()
    {
        var previousRunner = AppHost.ActionRunner;
        string storeDir = Path.Combine(Path.GetTempPath(), "wslstore-" + Path.GetRandomFileName());
        try
        {
            AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, new VisualGDBSettings());
            using (var pool = new ConnectionPool(new SshSettingsStore(storeDir)))
            using (var runner = pool.Connect(new RemoteHostSettings { Transport = TransportType.LinuxSubsystem, HostName = "Debian" }, ConnectionMode.Default, null))
            {
                // Where the program runs on Linux, the distribution's scripts run in the local shell.
                var result = runner.RunCommand("echo", "hello; exit 4");
                Assert.Equal(4, result.ExitCode);
                Assert.Equal(new[] { "hello" }, result.OutputLines);
            }
        }
        finally
        {
            AppHost.ActionRunner = previousRunner;
            if (Directory.Exists(storeDir))
                Directory.Delete(storeDir, true);
        }
    }
}
