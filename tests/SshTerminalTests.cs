/*
 * Runs a shell over a real SSH session and feeds its output through a terminal decoder into a
 * screen model. It also checks how the command line's /ssh: and /host: options produce connection
 * settings, and that saving settings creates a missing folder. The SSH test needs the shared sshd
 * fixture and fails at construction if that server is not available.
 */
using System;
using System.Linq;
using System.Threading;
using ManagedLibSSH2;
using ManagedLibSSH2.Terminal;
using Xunit;

/// <summary>
/// The SSH terminal program (part 015): a terminal page's shell on an SSH server, its output shown
/// on the terminal screen.
/// </summary>
public class SshTerminalTests : IClassFixture<SshServerFixture>
{
    readonly SshServerFixture _Server;

    public SshTerminalTests(SshServerFixture server)
    {
        _Server = server;
        Assert.True(server.Available, "sshd (openssh-server) is needed for the SSH tests");
    }

    [Fact]
    public void ShellOutputReachesTheTerminalScreen()
    {
        using (var session = SSHSession.Connect(_Server.CreateSettings(), null))
        {
            var screen = new TerminalModel(80, 24);
            var decoder = new TerminalTextDecoder();
            var exited = new ManualResetEvent(false);

            // The initial command is typed into the shell, as a page started with a command does.
            var channel = session.CreateShellOrCommand("echo result-$((6*7)); exit", "xterm");
            channel.SetDataHandler((c, data, offset, count, isStdErr) =>
            {
                // The handler and the read below both lock the screen, so the lines are never read
                // while output is being written to them.
                lock (screen)
                    screen.ProcessInput(decoder.Decode(data, offset, count));
            });
            channel.SetExitHandler(c => exited.Set());
            // Both handlers are installed before the channel is activated.
            channel.SetActive(true);

            // The trailing "exit" ends the shell, and that fires the exit handler. Without it the
            // wait would run until the 20-second timeout.
            Assert.True(exited.WaitOne(TimeSpan.FromSeconds(20)), "the shell did not exit");
            lock (screen)
            {
                var lines = Enumerable.Range(0, screen.LineCount).Select(i => screen.GetLineText(i)).ToArray();
                Assert.Contains(lines, l => l.TrimEnd() == "result-42");
            }
            // The byte count received over the session shows that the output came over SSH.
            Assert.True(session.GetBandwidthStatistics().TotalReceived > 0);
            channel.Dispose();
        }
    }

    [Fact]
    public void CommandLineNamesTheConnection()
    {
        // The user goes before '@', and the port stays part of the host name, giving
        // "buildhost:2222".
        var direct = SmarTTY.GUI.SmarTTYCommandLine.Parse(new[] { "/ssh:builder@buildhost:2222" }).ResolveSettings(null);
        Assert.Equal("builder", direct.UserName);
        Assert.Equal("buildhost:2222", direct.HostName);

        // A saved connection file with /host: goes to the other host; the file keeps its own.
        string file = System.IO.Path.GetTempFileName();
        try
        {
            BSPEngine.XmlTools.SaveObject(new VisualTTY.SSHConnectionSettings { HostName = "saved", UserName = "builder" }, file);
            // The file path is quoted, and /HOST in capitals still counts as the host option.
            var moved = SmarTTY.GUI.SmarTTYCommandLine.Parse(new[] { "/ssh:\"" + file + "\"", "/HOST:other:22" }).ResolveSettings(null);
            Assert.Equal("other:22", moved.HostName);
            Assert.Equal("builder", moved.UserName);
            // The resolved settings keep no file name, and reloading the file below shows it still
            // holds "saved".
            Assert.Null(moved.FileName);
            Assert.Equal("saved", BSPEngine.XmlTools.LoadObject<VisualTTY.SSHConnectionSettings>(file).HostName);
        }
        finally
        {
            System.IO.File.Delete(file);
        }

        // With no arguments there are no settings to resolve, so the result is null. An unknown
        // option such as /telnet: already fails in Parse.
        Assert.Null(SmarTTY.GUI.SmarTTYCommandLine.Parse(new string[0]).ResolveSettings(null));
        Assert.Throws<ArgumentException>(() => SmarTTY.GUI.SmarTTYCommandLine.Parse(new[] { "/telnet:host" }));
    }

    // A connection saved for the first time into a folder not made yet makes the folder.
    [Fact]
    public void SavingAConnectionMakesItsFolder()
    {
        // The directory is given a random name and is not created here, so Save has to create it.
        string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "sshsave-" + System.IO.Path.GetRandomFileName());
        string file = System.IO.Path.Combine(dir, "builder@saved.xml");
        try
        {
            new VisualTTY.SSHConnectionSettings { HostName = "saved", UserName = "builder", FileName = file }.Save();
            Assert.Equal("saved", BSPEngine.XmlTools.LoadObject<VisualTTY.SSHConnectionSettings>(file).HostName);
        }
        finally
        {
            // The check covers the case where Save failed before the folder existed.
            if (System.IO.Directory.Exists(dir))
                System.IO.Directory.Delete(dir, true);
        }
    }
}
