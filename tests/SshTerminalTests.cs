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
                lock (screen)
                    screen.ProcessInput(decoder.Decode(data, offset, count));
            });
            channel.SetExitHandler(c => exited.Set());
            channel.SetActive(true);

            Assert.True(exited.WaitOne(TimeSpan.FromSeconds(20)), "the shell did not exit");
            lock (screen)
            {
                var lines = Enumerable.Range(0, screen.LineCount).Select(i => screen.GetLineText(i)).ToArray();
                Assert.Contains(lines, l => l.TrimEnd() == "result-42");
            }
            Assert.True(session.GetBandwidthStatistics().TotalReceived > 0);
            channel.Dispose();
        }
    }
}
