/*
 * Runs shell commands on local, WSL and SSH targets and checks what comes back. Each test gathers
 * stdout and stderr lines and the exit code through a Collector listener. Tests wait on its Done
 * event, which is set when the session ends, so assertions only run once the process has exited.
 * Other tests cover stdin and interrupt, reading exit codes from asynchronous processes, a program
 * that cannot start, file reads, and SSH upload and download.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using VisualGDBExtensibility;
using Xunit;
using ZalmeZa.Commands;

public class CommandRunnerTests
{
    /// <summary>
    /// Stores lines per stream and the exit code, and signals Done when the session ends.
    /// </summary>
    class Collector : ILineListener
    {
        public readonly List<string> Output = new List<string>(), Errors = new List<string>();
        public readonly ManualResetEvent Done = new ManualResetEvent(false);
        public int? ExitCode;

        public void LineReceived(CommandChannel channel, SwitchState state, string line)
        {
            // Lines on the SwitchState.On stream go to Output and all others to Errors; the lock
            // keeps callbacks that run at the same time from adding to the lists together.
            lock (this)
                (state == SwitchState.On ? Output : Errors).Add(line);
        }

        public void SessionTerminated(CommandChannel channel, int? exitCode)
        {
            ExitCode = exitCode;
            Done.Set();
        }
    }

    [Fact]
    public void LocalTargetRunsAProgramAndCollectsItsOutput()
    {
        var environment = new ExpandedEnvironment();
        environment.Records.Add(new ModifiedEnvirionment.Record("GREETING", "hello from %USER_PART%"));
        // USER_PART is put ahead of GREETING so it is defined before GREETING's %USER_PART% uses
        // it, which gives "hello from the test".
        environment.Records.Insert(0, new ModifiedEnvirionment.Record("USER_PART", "the test"));

        var collector = new Collector();
        using (var target = new LocalFileSystem())
        using (var channel = target.StartProcess(collector, "sh", "-c \"echo $GREETING; pwd; echo oops 1>&2; exit 3\"", Path.GetTempPath(), environment, CommandFlags.None))
        {
            Assert.NotNull(channel);
            // The wait gives up after 20 seconds, and then the assertion fails.
            Assert.True(collector.Done.WaitOne(20000));
        }

        Assert.Equal(3, collector.ExitCode);
        // pwd prints the full temp path with no trailing slash, hence the TrimEnd('/').
        Assert.Equal(new[] { "hello from the test", Path.GetFullPath(Path.GetTempPath()).TrimEnd('/') }, collector.Output);
        Assert.Equal(new[] { "oops" }, collector.Errors);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void LinuxSubsystemTargetRunsACommandInItsDirectoryAndEnvironment(bool optimizedInterface)
    {
        // Where the program runs on Linux, the WSL runners start their shell scripts in the local shell.
        var distro = new ExecutionContext("Debian");
        // Both runner types get the same distribution context and must give the same results.
        CommandRunnerBase target = optimizedInterface ? (CommandRunnerBase)new ShellCommandProvider(distro) : new MultiShellCommandProvider(distro);
        var environment = new ExpandedEnvironment();
        environment.Records.Add(new ModifiedEnvirionment.Record("GREETING", "hello \"there\""));

        var collector = new Collector();
        string directory = Path.GetFullPath(Path.GetTempPath()).TrimEnd('/');
        // The program and arguments together form one shell line, so the ';' and the redirections
        // are handled by the shell.
        using (var channel = target.StartProcess(collector, "echo", "$GREETING; pwd; echo oops 1>&2; exit 3", directory, environment, CommandFlags.None))
            Assert.True(collector.Done.WaitOne(20000));

        Assert.Equal(3, collector.ExitCode);
        // The quotes inside the variable's value must reach the output unchanged.
        Assert.Equal(new[] { "hello \"there\"", directory }, collector.Output);
        Assert.Equal(new[] { "oops" }, collector.Errors);
    }

    [Fact]
    public void LocalProcessTakesInputAndStopsOnInterrupt()
    {
        var collector = new Collector();
        // The script echoes one line it reads, then sets an INT trap that prints "interrupted" and
        // exits 7, then loops until it is interrupted.
        var process = new RunOptions("sh", "-c \"read line; echo got $line; trap 'echo interrupted; exit 7' INT; while true; do sleep 0.1; done\"", null, null, collector, null, RunOptions.OutputFraming.Lines, null, null);
        using (process)
        {
            process.Start();
            process.SendLine("abc");
            // Polls for at most 100 × 100 ms, about 10 seconds, until "got abc" shows up.
            for (int i = 0; i < 100 && collector.Output.Count == 0; i++)
                Thread.Sleep(100);
            Assert.True(process.IsAttached);
            // The pause lets the shell get past the echo and set up its trap before the interrupt
            // arrives.
            Thread.Sleep(300);
            Assert.True(process.Interrupt());
            Assert.True(collector.Done.WaitOne(20000));
        }

        Assert.Equal(new[] { "got abc", "interrupted" }, collector.Output);
        Assert.Equal(7, collector.ExitCode);
    }

    // A waiter released by the exit finds the exit code and the exited state already stored.
    [Fact]
    public void AWaiterForAnAsynchronousProcessReadsItsExitCode()
    {
        // Fifty runs make it likely that any gap between the exit signal and the stored exit state
        // will show up.
        using (var runner = CommandRunner2.CreateLocal())
            for (int i = 0; i < 50; i++)
                using (var process = ((IVisualGDBTarget)runner).CreateAsynchronousProcess("sh", "-c \"exit 3\"", null, null))
                {
                    process.Start();
                    // A zero timeout makes this a busy poll until the exit is seen.
                    while (!process.WaitForExit(0)) { }
                    Assert.Equal(3, process.ExitCode);
                    Assert.True(process.HasExited);
                }
    }

    [Fact]
    public void AProgramThatCannotStartGivesNoChannel()
    {
        using (var target = new LocalFileSystem())
            Assert.Null(target.StartProcess(new Collector(), "/nonexistent/program", "", null, null, CommandFlags.None));
    }

    [Fact]
    public void ReadingTheTextOfAnExistingFileGivesItsContents()
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "set(CMAKE_SYSTEM_NAME Linux)\n");
        try
        {
            using (var runner = CommandRunner2.CreateLocal())
                Assert.Equal("set(CMAKE_SYSTEM_NAME Linux)\n", runner.ReadRemoteText(file));
        }
        finally
        {
            File.Delete(file);
        }
    }
}

/// <summary>
/// The fixture is shared by every test in the class, so they all use one SSH server.
/// </summary>
public class SshTargetTests : IClassFixture<SshServerFixture>
{
    readonly SshServerFixture _Server;

    public SshTargetTests(SshServerFixture server)
    {
        _Server = server;
        // Each test fails with this message when no sshd is available.
        Assert.True(server.Available, "sshd (openssh-server) is needed for the SSH tests");
    }

    FileSystemHost Connect()
    {
        // The connection is opened before being handed to FileSystemHost.
        var connection = new SshConnectionInfo(_Server.CreateSettings(), null);
        connection.Connect();
        return new FileSystemHost(connection, true);
    }

    class Collector : ILineListener
    {
        public readonly List<string> Output = new List<string>(), Errors = new List<string>();
        public readonly ManualResetEvent Done = new ManualResetEvent(false);
        public int? ExitCode;

        public void LineReceived(CommandChannel channel, SwitchState state, string line)
        {
            lock (this)
                (state == SwitchState.On ? Output : Errors).Add(line);
        }

        public void SessionTerminated(CommandChannel channel, int? exitCode)
        {
            ExitCode = exitCode;
            Done.Set();
        }
    }

    [Fact]
    public void SshTargetRunsARemoteCommandInItsDirectoryAndEnvironment()
    {
        var environment = new ExpandedEnvironment();
        // ${HOME} is expanded by the remote shell, not here; the expected value is the local user
        // profile, so the server runs as the same user on this machine.
        environment.Records.Add(new ModifiedEnvirionment.Record("GREETING", "hello from ${HOME}"));
        var collector = new Collector();
        using (var host = Connect())
        using (var channel = host.StartProcess(collector, "echo", "$GREETING; pwd; echo oops 1>&2; exit 3", "/tmp", environment, CommandFlags.None))
        {
            Assert.NotNull(channel);
            Assert.True(collector.Done.WaitOne(20000));
        }

        Assert.Equal(3, collector.ExitCode);
        Assert.Equal(new[] { "hello from " + System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "/tmp" }, collector.Output);
        Assert.Equal(new[] { "oops" }, collector.Errors);
    }

    [Fact]
    public void SshTargetUploadsFilesIntoNewDirectoriesAndDownloadsThem()
    {
        // A fresh GUID directory keeps each run apart from earlier uploads.
        string remoteDir = _Server.Directory + "/upload/" + System.Guid.NewGuid().ToString("N");
        string local = Path.GetTempFileName();
        File.WriteAllText(local, "local file");
        try
        {
            using (var host = Connect())
            {
                // The "sub/" part of the target path needs a directory that does not exist yet.
                var files = new[] { new FileMapping("sub/a.txt", local) };
                var memory = new[] { new MemoryUploadedFile("b.txt", System.Text.Encoding.ASCII.GetBytes("in memory")) };
                int lastIndex = -1;
                Assert.True(host.RunCopyScript(remoteDir, files, memory, null, (index, count, done, total) => lastIndex = index));
                // With one mapped file and one in-memory file, the last progress index reported is
                // 2.
                Assert.Equal(2, lastIndex);

                // The remote directory is read directly with File because the server shares this
                // machine's file system.
                Assert.Equal("local file", File.ReadAllText(remoteDir + "/sub/a.txt"));
                // Only the first 5 bytes are read, "in me".
                Assert.Equal("in me", System.Text.Encoding.ASCII.GetString(host.ReadFileHeader(remoteDir + "/b.txt", 5)));

                string copy = Path.GetTempFileName();
                Assert.True(host.TryCopyFromLinux(remoteDir + "/b.txt", copy, out var error));
                Assert.Null(error);
                Assert.Equal("in memory", File.ReadAllText(copy));
                File.Delete(copy);

                // A missing remote file gives false and a non-null error message.
                Assert.False(host.TryCopyFromLinux(remoteDir + "/missing.txt", copy, out error));
                Assert.NotNull(error);
            }
        }
        finally
        {
            File.Delete(local);
        }
    }
}
