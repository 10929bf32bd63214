/*
 * Two tests connect through a ConnectionPool with the LinuxSubsystem transport to the host name
 * "Debian" and run commands, checking the exit code and output lines. They are in the Environment
 * collection because the second test prepends to PATH, which affects every process the tests
 * start.
 */
using System;
using System.IO;
using VisualGDB;
using VisualGDBExtensibility;
using Xunit;
using ZalmeZa.Commands;

[Collection("Environment")]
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
            // The pool's settings store lives in a temporary folder. It is deleted afterwards only
            // if it was created.
            using (var pool = new ConnectionPool(new SshSettingsStore(storeDir)))
            using (var runner = pool.Connect(new RemoteHostSettings { Transport = TransportType.LinuxSubsystem, HostName = "Debian" }, ConnectionMode.Default, null))
            {
                // Where the program runs on Linux, the distribution's scripts run in the local shell.
                var result = runner.RunCommand("echo", "hello; exit 4");
                // The test expects the arguments to reach a shell unescaped: the semicolon ends
                // echo, and exit 4 becomes the exit code.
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

    [Fact]
    public void ACommandRunAsRootInTheDistributionGivesItsOutputOnceSudoIsDone()
    {
        var previousRunner = AppHost.ActionRunner;
        string previousPath = Environment.GetEnvironmentVariable("PATH");
        string binDir = Path.Combine(Path.GetTempPath(), "wslsudo-" + Path.GetRandomFileName());
        try
        {
            // A sudo that lets root in without a password: it drops "-S -p <prompt>" and runs the rest.
            Directory.CreateDirectory(binDir);
            File.WriteAllText(Path.Combine(binDir, "sudo"), "#!/bin/sh\nshift 3\nexec \"$@\"\n");
            // Without the execute bit, the PATH lookup would not run the script.
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(binDir, "sudo")).WaitForExit();
            // Prepended with the Unix separator so this sudo is found before any other on PATH.
            Environment.SetEnvironmentVariable("PATH", binDir + ":" + previousPath);

            AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, new VisualGDBSettings());
            using (var runner = new ConnectionPool(new SshSettingsStore(binDir)).Connect(new RemoteHostSettings { Transport = TransportType.LinuxSubsystem, HostName = "Debian" }, ConnectionMode.Default, null))
            {
                // RunAsRoot is expected to go through sudo, which here just runs echo, so the
                // output is the plain line.
                var result = runner.RunCommand("echo", "hello", flags: CommandFlags.RunAsRoot);
                Assert.Equal(0, result.ExitCode);
                Assert.Equal(new[] { "hello" }, result.OutputLines);
            }
        }
        finally
        {
            // Restored first, as PATH is shared by the whole process and later tests start
            // processes through it.
            Environment.SetEnvironmentVariable("PATH", previousPath);
            AppHost.ActionRunner = previousRunner;
            Directory.Delete(binDir, true);
        }
    }
}
