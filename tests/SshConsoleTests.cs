using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

/// <summary>
/// The SSH console tool window's remote side (SshChannelToolControl) against an sshd on a loopback
/// port: the remote file browser's commands run on channels of the console's connection, and X11
/// windows of the shell reach the X server on localhost:6000.
/// </summary>
public class SshConsoleTests : IClassFixture<SshServerFixture>
{
	readonly SshServerFixture server;

	public SshConsoleTests(SshServerFixture server)
	{
		this.server = server;
		Assert.True(server.Available, "sshd (openssh-server) is needed for the SSH tests");
	}

	[Fact]
	public void BrowserCommandRunsOnItsOwnChannelAndLeavesLinesAndExitCode()
	{
		string dir = Path.Combine(Path.GetTempPath(), "s08-console-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		File.WriteAllText(Path.Combine(dir, "a.txt"), "");
		File.WriteAllText(Path.Combine(dir, "b.txt"), "");
		using (var connection = new SshConnectionInfo(server.CreateSettings(), null))
		{
			using (IRemoteFileSource listing = new ChannelFileSource(connection.OpenChannel("ls -1 " + dir, null, ChannelOptions.Normal)))
			{
				Assert.True(listing.Accept(20000));
				Assert.Equal(new[] { "a.txt", "b.txt" }, listing.Lines);
				Assert.Equal(0, listing.ExitCode);
			}
			using (IRemoteFileSource missing = new ChannelFileSource(connection.OpenChannel("ls -1 " + dir + "/none", null, ChannelOptions.Normal)))
			{
				Assert.True(missing.Accept(20000));
				Assert.Empty(missing.Lines);
				Assert.NotEqual(0, missing.ExitCode);
				Assert.Contains("none", missing.Output);
			}
		}
	}

	[Fact]
	public void ShellChannelsConnectionGetsTheX11ClientOfTheLocalXServer()
	{
		var xServer = new TcpListener(IPAddress.Loopback, 6000);
		xServer.Start();
		try
		{
			using (var connection = new SshConnectionInfo(server.CreateSettings(), null))
			using (ShellChannel shell = connection.OpenChannel("true", null, ChannelOptions.Normal))
			{
				SshChannelToolControl.AttachX11Forwarder(shell, null);
				using (TcpClient client = connection.CreateTcpClient())
				{
					Assert.True(client.Connected);
					Assert.Equal(6000, ((IPEndPoint)client.Client.RemoteEndPoint).Port);
				}
			}
		}
		finally
		{
			xServer.Stop();
		}
	}
}
